using System;
using System.Drawing;
using System.Windows.Forms;

namespace Dawn
{
    /// <summary>
    /// Asks for one value: a prompt over a text box that starts with the current value, OK and Cancel.
    /// </summary>
    public class Dialog : Form
    {
        private TextBox valueBox = new TextBox();
        private string initial;

        /// <summary>
        /// The text entered, or the initial value when the dialog was not closed with OK.
        /// </summary>
        public string Value
        {
            get { return DialogResult == DialogResult.OK ? valueBox.Text : initial; }
        }

        public Dialog(string title, string prompt, string initial)
        {
            this.initial = initial;
            SetUp(this, title, 300, 95);
            Controls.Add(new System.Windows.Forms.Label { Text = prompt, Location = new Point(10, 10), AutoSize = true });
            valueBox.SetBounds(10, 30, 280, 20);
            valueBox.Text = initial;
            Controls.Add(valueBox);
            AcceptButton = AddButton(this, "OK", DialogResult.OK, 130, 62);
            CancelButton = AddButton(this, "Cancel", DialogResult.Cancel, 212, 62);
        }

        /// <summary>
        /// Gives a form the fixed dialog frame the Dawn dialogs share.
        /// </summary>
        internal static void SetUp(Form form, string title, int width, int height)
        {
            form.Text = title;
            form.ClientSize = new Size(width, height);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = form.MinimizeBox = form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.CenterParent;
        }

        internal static Button AddButton(Form form, string text, DialogResult result, int x, int y)
        {
            Button button = new Button { Text = text, DialogResult = result, Location = new Point(x, y), Size = new Size(78, 24) };
            form.Controls.Add(button);
            return button;
        }
    }
}
