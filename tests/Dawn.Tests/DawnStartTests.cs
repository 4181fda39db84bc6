using System;
using System.Linq;
using System.Windows.Forms;
using Dawn;
using Xunit;

namespace Dawn.Tests
{
    /// <summary>
    /// Dawn's main window as Program.Main opens it: the workflow canvas, the palette of actions and the welcome picture.
    /// </summary>
    public class DawnStartTests
    {
        static string[] PaletteNames(FlowPalette palette)
        {
            return Enumerable.Range(0, 10).Select(i => palette.GetNode(i.ToString())).TakeWhile(n => n != null).Select(n => n.Name).ToArray();
        }

        [Fact]
        public void MainWindowShowsTheSevenActionsWithLabelsAndTheWelcomePicture()
        {
            using (Form1 form = new Form1())
            {
                // A backup left by another run would stop the start and the close with its questions.
                form.flowDisplay.DeleteWorkflowBackup();
                form.Show();
                Application.DoEvents();
                Assert.Equal(new[] { "Align", "Combine", "Dark Magic", "Subtract", "Divide", "RGB", "Debayer" }, PaletteNames((FlowPalette)Kit.Get(form, "flowPalette")));
                // Each palette node is drawn as its icon and a label with its name, in palette order.
                Assert.Equal(new[] { "Align", "Combine", "Dark Magic", "Subtract", "Divide", "RGB", "Debayer" }, form.display1.Annotations.OfType<Dawn.Label>().Select(l => l.Text).ToArray());
                Assert.Equal(new System.Drawing.Size(400, 354), ((PictureBox)Kit.Get(form, "welcomeImage")).Image.Size);
                Assert.Equal("Actions", form.dockableWindow3.Text);
                form.Close();
            }
        }
    }
}
