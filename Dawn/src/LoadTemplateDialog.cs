using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Dawn
{
    /// <summary>
    /// Lists the user and common templates by name and shows the selected one's description.
    /// </summary>
    public class LoadTemplateDialog : Form
    {
        private ListBox nameList = new ListBox();
        private TextBox descriptionBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        private Button okButton;
        private List<string> filePathList;

        /// <summary>
        /// Path of the selected template, null when none is selected.
        /// </summary>
        public string filePath
        {
            get { return nameList.SelectedIndex < 0 ? null : filePathList[nameList.SelectedIndex]; }
        }

        public LoadTemplateDialog()
        {
            Dialog.SetUp(this, "Load template", 320, 260);
            // GetTemplateLists needs both template folders, so each is made here when missing.
            Directory.CreateDirectory(TemplateFileHandling.userTemplateFolder);
            Directory.CreateDirectory(TemplateFileHandling.commonTemplateFolder);
            TemplateFileHandling.GetTemplateLists(out filePathList, out _);
            nameList.SetBounds(10, 10, 300, 120);
            nameList.Items.AddRange(filePathList.ConvertAll(Path.GetFileNameWithoutExtension).ToArray());
            nameList.SelectedIndexChanged += OnSelectedIndexChanged;
            descriptionBox.SetBounds(10, 138, 300, 84);
            Controls.AddRange(new Control[] { nameList, descriptionBox });
            AcceptButton = okButton = Dialog.AddButton(this, "OK", DialogResult.OK, 150, 230);
            okButton.Enabled = false;
            CancelButton = Dialog.AddButton(this, "Cancel", DialogResult.Cancel, 232, 230);
        }

        private void OnSelectedIndexChanged(object sender, EventArgs e)
        {
            okButton.Enabled = filePath != null;
            descriptionBox.Text = filePath == null ? "" : TemplateFileHandling.GetDescription(filePath);
        }
    }
}
