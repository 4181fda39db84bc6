using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Dawn
{
    /// <summary>
    /// Asks for a template name and description; the template goes into the user template folder.
    /// </summary>
    public class SaveTemplateDialog : Form
    {
        private TextBox nameBox = new TextBox();
        private TextBox descriptionBox = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical };

        public string filePath { get; private set; }
        public string description
        {
            get { return descriptionBox.Text; }
        }

        public SaveTemplateDialog()
        {
            Dialog.SetUp(this, "Save as template", 320, 200);
            Controls.Add(new System.Windows.Forms.Label { Text = "Template name", Location = new Point(10, 10), AutoSize = true });
            nameBox.SetBounds(10, 28, 300, 20);
            Controls.Add(new System.Windows.Forms.Label { Text = "Description", Location = new Point(10, 56), AutoSize = true });
            descriptionBox.SetBounds(10, 74, 300, 84);
            Controls.AddRange(new Control[] { nameBox, descriptionBox });
            Button okButton = Dialog.AddButton(this, "OK", DialogResult.OK, 150, 168);
            okButton.Click += OnOK;
            AcceptButton = okButton;
            CancelButton = Dialog.AddButton(this, "Cancel", DialogResult.Cancel, 232, 168);
        }

        /// <summary>
        /// The user template folder is made if missing, since the caller writes the file there.
        /// </summary>
        private void OnOK(object sender, EventArgs e)
        {
            Directory.CreateDirectory(TemplateFileHandling.userTemplateFolder);
            filePath = Path.Combine(TemplateFileHandling.userTemplateFolder, nameBox.Text + ".dawn");
        }
    }
}
