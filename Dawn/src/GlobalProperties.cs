/*
 * Holds application-wide state in static members. The static constructor sets up the display panel
 * list, the scale control list, the temporary image folder, the advanced-options flag and the
 * version string; the top-level form and the help provider have public setters.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace Dawn
    {
    internal static class GlobalProperties
        {
        public static ImageDisplayPanelList imageDisplayPanelList;
        public static ScaleControlList scaleControlList;
        public static HelpProvider helpProvider { get; set; }
        public static Form1 topLevelForm { get; set; }
        public static string imageDataFolder;
        public static string dawnVersion { get; private set; }
        /// <summary>
        /// Drops the one-letter prefix and takes the part before the first dot, so "B3.0.7" gives
        /// 3.
        /// </summary>
        public static int dawnMajorVersion
            {
            get
                {
                return int.Parse(dawnVersion.Substring(1).Split('.')[0]);
                }
            }
        /// <summary>
        /// Built from the current temp path on every call.
        /// </summary>
        public static string workflowBackupFilename
            {
            get
                {
                return string.Format(@"{0}Ixsalin\Dawn\WorkflowBackup.dawn", Path.GetTempPath());
                }
            }

        public static bool ShowAdvancedOptions;

        static GlobalProperties()
            {
            imageDisplayPanelList = new ImageDisplayPanelList();
	   		scaleControlList = new ScaleControlList();

			imageDataFolder = Program.GetTemporaryImageDataFolder();
            ShowAdvancedOptions = false;

            dawnVersion = "B3.0.7";
            }


        /// <summary>
        /// True only when the user name, the machine name and the MAC address of the first network
        /// interface all equal fixed values. With no interfaces the MAC is empty and the result is
        /// false.
        /// </summary>
        public static bool RunningOnDevelopmentComputer()
            {
            string userName = Environment.UserName;
            string machineName = Environment.MachineName;
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            string MAC = networkInterfaces.Length > 0 ? networkInterfaces[0].GetPhysicalAddress().ToString() : "";

            return (userName == "developer") && (machineName == "DEV-WORKSTATION") && (MAC == "001122334455");
            }
        }
    }
