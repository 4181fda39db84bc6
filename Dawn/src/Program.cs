using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;

namespace Dawn
{
    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern int ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern int SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int IsIconic(IntPtr hWnd);

        /// <summary>
        /// The main program - summons the GUI.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // If Dawn is already started, switch to that window
            Process currentProcess = Process.GetCurrentProcess();
            // Matches by process name only, so any process with the same executable name counts as
            // a running copy.
            Process[] previousInstances = Process.GetProcessesByName(currentProcess.ProcessName);
            // Mono names every other copy after the runtime, so there a copy is known by its command line:
            // it runs Dawn.exe in this process's runtime, and a launcher that only names Dawn.exe is none.
            if (Type.GetType("Mono.Runtime") != null)
            {
                string runtime = File.ReadAllText("/proc/self/cmdline").Split('\0')[0];
                previousInstances = Array.FindAll(Process.GetProcesses(), p => p.Id == currentProcess.Id || (File.Exists("/proc/" + p.Id + "/cmdline") && File.ReadAllText("/proc/" + p.Id + "/cmdline") is string cmdline && cmdline.Split('\0')[0] == runtime && cmdline.Contains(currentProcess.ProcessName + ".exe")));
            }

            if (previousInstances.Length > 1)
            {
                foreach (Process process in previousInstances)
                {
                    // The first other copy found is brought forward and this one exits before
                    // creating any UI or touching the cache folder.
                    if (process.Id != currentProcess.Id)  // Focus the other dawn.
                    {
                        if (IsIconic(process.MainWindowHandle) != 0)
                        {
                            // SW_RESTORE; it is only sent when the window is minimized.
                            ShowWindow(process.MainWindowHandle, 9);
                        }
                        SetForegroundWindow(process.MainWindowHandle);
                        return;
                    }
                }
            }

            // Start Dawn as normal with image data cache
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string temporaryImageDataFolder = GetTemporaryImageDataFolder();
            // The cache is cleared only after the single-instance check, so a running copy's cache
            // is never deleted. Deleting here also removes leftovers from a run that did not clean
            // up.
            if (Directory.Exists(temporaryImageDataFolder))
            {
                Directory.Delete(temporaryImageDataFolder, true);
            }
            Directory.CreateDirectory(temporaryImageDataFolder);
            Application.Run(new Form1());
            // Delete the folder when run ends. This should in theory never fail since the
            // files are deleted when the node they are part of is destroyed
            if (Directory.Exists(temporaryImageDataFolder))
            {
                Directory.Delete(temporaryImageDataFolder, true);
            }
        }

        public static string GetTemporaryImageDataFolder()
        {
            // GetTempPath ends with a separator, so none is added. The result also ends with one.
            return String.Format("{0}Ixsalin\\Dawn\\ImageData\\", Path.GetTempPath());
        }
    }
}
