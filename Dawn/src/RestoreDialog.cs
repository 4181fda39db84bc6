using System;
using System.Drawing;
using System.Windows.Forms;

namespace Dawn
{
    /// <summary>
    /// Offers to restore the workflow left in the backup by a session that did not end normally.
    /// Yes restores; restoreImageData says whether the image data are restored with it.
    /// </summary>
    public class RestoreDialog : Form
    {
        private CheckBox imageDataBox = new CheckBox { Text = "Restore image data", Checked = true, Location = new Point(10, 46), AutoSize = true };

        public bool restoreImageData
        {
            get { return imageDataBox.Checked; }
        }

        public RestoreDialog()
        {
            Dialog.SetUp(this, "Restore workflow", 320, 111);
            Controls.Add(new System.Windows.Forms.Label { Text = "The last workflow was not saved. Restore it from the backup?", Location = new Point(10, 10), Size = new Size(300, 32) });
            Controls.Add(imageDataBox);
            AcceptButton = Dialog.AddButton(this, "Yes", DialogResult.Yes, 150, 78);
            CancelButton = Dialog.AddButton(this, "No", DialogResult.No, 232, 78);
        }
    }
}
