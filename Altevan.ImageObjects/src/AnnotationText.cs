/*
 * Draws a text annotation as a string laid out inside the base rectangle and lets the user edit
 * the string through a text box. BeginEdit hooks the display's double-click. A double-click, or a
 * mouse up on a new annotation, opens the text box, and mouse events are ignored while it is open.
 * When the box loses focus, HandleLeave copies its text back, removes the box and ends the edit,
 * and EndEdit unhooks the double-click handler.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace Altevan.ImageObjects
{
    // Encapsulation of text annotation on top of image.
    // Implementation is kept as close as possible to that for the Rectangle,
    //  so designed as a subclass of AnnotationRectangleBase
    public class AnnotationText : AnnotationRectangleBase
    {
        protected string m_text;
        protected Font m_font;
        protected StringFormat m_format;

        #region Properties

        public string Text
        {
            get { return m_text; }
            set
            {
                m_text = value;
                OnInvalidated();
            }
        }

        public Font Font
        {
            get { return m_font; }
            set
            {
                m_font = value;
                OnInvalidated();
            }
        }

        public StringFormat Format
        {
            get { return m_format; }
            set
            {
                m_format = value;
                OnInvalidated();
            }
        }
        #endregion

        public override void Draw(Graphics graphics)
        {
            // When a fill brush is set it colours the text; otherwise a temporary solid brush of
            // the annotation colour is made for this call and disposed at the end.
            Brush brush = m_fillBrush;
            if (brush == null)
                brush = new SolidBrush(Color);

            Font fnt = m_font;
            if (fnt == null)
                fnt = SystemFonts.DefaultFont;

            RectangleF rect = m_rectangle;
            // Drawing into a RectangleF lays the text out within the annotation bounds using
            // m_format.
            graphics.DrawString(m_text, fnt, brush, rect, m_format);

            if (Selected)
                DrawHandles(graphics);

            if ((m_fillBrush == null) && (brush != null))
                brush.Dispose();

            if ((m_font == null) && (fnt != null))
                fnt.Dispose();
        }

        public override bool HitByRectangle(RectangleF hitRect, Matrix matrix)
        {
            // The hit test compares the rounded hit rectangle with the annotation rectangle, so
            // the shape of the text plays no part.
            Rectangle rect = Rectangle.Round(hitRect);
            return m_rectangle.IntersectsWith(rect);
        }

        public override IAnnotationEdit Clone()
        {
            AnnotationText newAnn = new AnnotationText();
            CloneMembers(newAnn);
            return newAnn;
        }

        public override bool BeginEdit(Display display, MouseImageEventArgs args, EventHandler completionEventHandler, bool newAnnotation)
        {
            if (!base.BeginEdit(display, args, completionEventHandler, newAnnotation))
                return false;

            display.DoubleClick +=new EventHandler(HandleDoubleClick);
            return true;
        }
            
        public override void HandleMouseDownImage(Display display, MouseImageEventArgs args)
        {
            // Only handle this event if we don't already have a textbox open
            if (null == m_editContext.m_textBox)
                base.HandleMouseDownImage(display, args);
        }

        public override void HandleMouseMoveImage(Display display, MouseImageEventArgs args)
        {
            // Only handle this event if we don't already have a textbox open
            if (null == m_editContext.m_textBox)
                base.HandleMouseMoveImage(display, args);
        }

        public override void HandleMouseUpImage(Display display, MouseImageEventArgs args)
        {
            if (null == m_editContext.m_textBox)
            {
                // A final move applies the release position before the edit ends or the text box
                // opens.
                HandleMouseMoveImage(display, args);
                if (m_editContext.m_newAnnotation)
                    // For new annotations, mimic behaviour of double-click
                    HandleDoubleClick(display, EventArgs.Empty);
                else
                    EndEdit();
            }
        }

        public void HandleDoubleClick(Object sender, EventArgs args)
        {
            // The text box is created over the annotation rectangle with the current font and
            // text, and its Leave event is where the typed text gets committed.
            m_editContext.CreateTextBox(m_rectangle, m_font, m_text);
            m_editContext.m_textBox.Leave +=new EventHandler(HandleLeave);
        }

        public void HandleLeave(Object sender, EventArgs args)
        {
            m_text = m_editContext.m_textBox.Text;
            OnInvalidated();

            // The handler is detached before the text box is destroyed, so it is not left attached
            // to the box.
            m_editContext.m_textBox.Leave -=new EventHandler(HandleLeave);
            m_editContext.DestroyTextBox();

            // Finish editing
            EndEdit();
        }

        protected override void EndEdit()
        {
            // Detaches the double-click handler added in BeginEdit before the base class ends the
            // edit.
            m_editContext.m_display.DoubleClick -=new EventHandler(HandleDoubleClick);
            base.EndEdit();
        }

        protected void CloneMembers(AnnotationText newAnn)
        {
            // The text, font and format are assigned by reference, so the clone shares the same
            // Font and StringFormat objects.
            newAnn.m_text = m_text;
            newAnn.m_font = m_font;
            newAnn.m_format = m_format;

            base.CloneMembers(newAnn);
        }
    }
}
