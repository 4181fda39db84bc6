/*
 * Draws a node's caption on a grey filled box centred just below its parent node, and lets the
 * caption be edited in place with a single-line text box. StartEdit opens the box and blanks Text.
 * Pressing Return calls FinishEdit, which copies the typed text back, tells a DataNode parent and
 * removes the box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Altevan.ImageObjects;

namespace Dawn
{
    /// <summary>
    /// A text label for the GUI.
    /// </summary>
    public class Label : AnnotationText
    {
        private Node parent;
        private AnnotationEditContext editContext;

        /* Constructor */
        public Label(String text, Node parent)
        {
            Text = text;
            this.parent = parent;
            ResizePreservesCentre = true;
        }

        /* Cloning Constructor */
        public Label(Label label)
            : this(label.Text, null)
        {
        }

        public Label()
            : this("", null)
        {
        }

        public override void Draw(System.Drawing.Graphics graphics)
        {
            System.Drawing.FontFamily fontFamily = new System.Drawing.FontFamily("Arial");
            System.Drawing.Font font = new System.Drawing.Font(fontFamily, 8);
            SizeF size = graphics.MeasureString(Text, font);
            // The box starts 2 px left of the centred text and 13 px below the node centre and is
            // 5 px wider than the text. For example, 40 px of text under centre (100,100) gives x
            // 78, y 113 and width 45.
            int x = parent.GetCentre().X - (int)(size.Width / 2) - 2;
            int y = parent.GetCentre().Y + 13;
            int width = (int)size.Width + 5;
            int height = (int)size.Height;
            Rectangle rectangle = new Rectangle(x, y, width, height);
            // Keeps the annotation's Rectangle following the node, so StartEdit places its text
            // box over the drawn caption.
            if (rectangle != Rectangle)
            {
                Rectangle = rectangle;
            }
            Color color = Color.FromArgb(109, 109, 109);
            AnnotationRectangle annotationRectangle = new AnnotationRectangle(rectangle, color);
            annotationRectangle.FillBrush = new SolidBrush(color);
            annotationRectangle.Draw(graphics);
            annotationRectangle.FillBrush.Dispose();
            // The text is drawn in the font it was measured with, which goes with its family once
            // drawn.
            m_font = font;
            base.Draw(graphics);
            // Cleared before the font is disposed, so no disposed font is left in the field.
            m_font = null;
            font.Dispose();
            fontFamily.Dispose();
        }

        public void StartEdit(Display display)
        {
            bool autoNotify = false;
            editContext = new AnnotationEditContext(null, display, null, autoNotify);
            FontFamily fontFamily = new System.Drawing.FontFamily("Arial");
            Font font = new System.Drawing.Font(fontFamily, 8);
            editContext.CreateTextBox(Rectangle, font, Text);
            // A zero proposed size asks for the unconstrained preferred size, and OnEditChangeText
            // repeats this as the user types.
            editContext.m_textBox.Size = editContext.m_textBox.GetPreferredSize(new Size(0, 0));
            editContext.m_textBox.Multiline = false;
            editContext.m_textBox.TextChanged += new EventHandler(OnEditChangeText);
            editContext.m_textBox.KeyDown += new KeyEventHandler(OnEditKeyDown);
            // Blanked so the old caption is not drawn under the text box; FinishEdit sets it again
            // from the box.
            Text = "";
        }

        void OnEditKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                FinishEdit();
            }
        }

        void OnEditChangeText(object sender, EventArgs e)
        {
            editContext.m_textBox.Size = editContext.m_textBox.GetPreferredSize(new Size(0, 0));
        }

        public void FinishEdit()
        {
            // This guard lets FinishEdit be called when no edit is open, or a second time.
            if (editContext != null && editContext.m_textBox != null)
            {
                Text = editContext.m_textBox.Text;
                if (parent is DataNode)
                {
                    DataNode dataNode = parent as DataNode;
                    dataNode.OnLabelChanged(Text);
                }
                editContext.DestroyTextBox();
            }
        }
    }
}
