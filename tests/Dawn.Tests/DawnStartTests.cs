using System;
using System.Linq;
using System.Reflection;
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
        static T Field<T>(Form1 form, string name)
        {
            return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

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
                Assert.Equal(new[] { "Align", "Combine", "Dark Magic", "Subtract", "Divide", "RGB", "Debayer" }, PaletteNames(Field<FlowPalette>(form, "flowPalette")));
                // Each palette node is drawn as its icon and a label with its name, in palette order.
                Assert.Equal(new[] { "Align", "Combine", "Dark Magic", "Subtract", "Divide", "RGB", "Debayer" }, form.display1.Annotations.OfType<Dawn.Label>().Select(l => l.Text).ToArray());
                Assert.Equal(new System.Drawing.Size(400, 354), Field<PictureBox>(form, "welcomeImage").Image.Size);
                Assert.Equal("Actions", form.dockableWindow3.Text);
                form.Close();
            }
        }

        [Fact]
        public void AdvancedOptionsAppendNullActionAndSubtractToThePaletteRow()
        {
            using (Form1 form = new Form1())
            {
                FlowPalette palette = Field<FlowPalette>(form, "flowPalette");
                typeof(Form1).GetMethod("OnEnableShowAdvancedOptions", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
                try
                {
                    Assert.Equal(9, PaletteNames(palette).Length);
                    Assert.IsType<NullAction>(palette.GetNode("7"));
                    Assert.IsType<Subtract>(palette.GetNode("8"));
                    // Nodes sit 60 apart from x = 30 on the row at y = 15.
                    Assert.Equal(new System.Drawing.Point(510, 15), palette.GetNode("8").GetLocation());
                }
                finally
                {
                    GlobalProperties.ShowAdvancedOptions = false;
                }
            }
        }
    }
}
