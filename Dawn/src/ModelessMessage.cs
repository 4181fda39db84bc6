using System;
using System.Drawing;
using System.Windows.Forms;

namespace Dawn
{
    /// <summary>
    /// A small window with a message and no buttons, shown while a long job runs and hidden after it.
    /// </summary>
    public class ModelessMessage : Form
    {
        public ModelessMessage(string text)
        {
            Dialog.SetUp(this, "Dawn", 360, 50);
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new System.Windows.Forms.Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        }

        /// <summary>
        /// Paints at once when shown, since the job that follows keeps the message loop busy.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
                Refresh();
        }
    }
}
