/*
 * Tracks one annotation edit on a Display: the annotation, whether it is new, cursor save/restore
 * state, drag details and an optional in-place text box. SetDisplayCursor saves the display's
 * cursor the first time a non-null cursor is set and puts it back when null is passed. The numeric
 * overload maps a number to a standard cursor and then goes through that same path. CreateTextBox
 * places a multiline box over an image rectangle, with its font scaled by the display's zoom, and
 * DestroyTextBox detaches and disposes the box and that font. Disposing restores the cursor and
 * then raises the completion handler with the annotation as sender.
 */
using System;

namespace Altevan.ImageObjects
{
    /// <summary>
    /// Disposing ends the edit, so callers should dispose once editing finishes; that restores the
    /// cursor and fires the completion handler.
    /// </summary>
    public class AnnotationEditContext : IDisposable
    {
        public IAnnotation m_annotation;
        public Display m_display;
        public System.EventHandler m_completionEventHandler;
        public bool m_newAnnotation;
        /// <summary>
        /// Holds the display's cursor from before the first non-null SetDisplayCursor call; it is
        /// restored and cleared when null is passed.
        /// </summary>
        public System.Windows.Forms.Cursor m_restoreCursor;
        /// <summary>
        /// Holds the last cursor set through SetDisplayCursor, or null while the display shows its
        /// own cursor; it decides whether m_restoreCursor must be captured.
        /// </summary>
        public System.Windows.Forms.Cursor m_currentCursor;
        public System.Drawing.PointF m_offsetPoint;
        public short m_dragHandle;
        public System.Windows.Forms.TextBox m_textBox;
        public System.Drawing.PointF m_lastPoint;

        public AnnotationEditContext(IAnnotation annotation, Display display,
            System.EventHandler completionEventHandler, bool newAnnotation)
        {
            m_annotation = annotation;
            m_display = display;
            m_completionEventHandler = completionEventHandler;
            m_newAnnotation = newAnnotation;
            m_restoreCursor = null;
            // Both cursors start null, so the first non-null SetDisplayCursor call records the
            // display's current cursor.
            m_currentCursor = null;
         }

        /// <summary>
        /// Restores the cursor before notifying, so the handler sees the display's own cursor
        /// again.
        /// </summary>
        void End()
        {
            SetDisplayCursor(null);
            if (null != m_completionEventHandler)
                m_completionEventHandler(m_annotation, System.EventArgs.Empty);
        }

        public void CreateTextBox(System.Drawing.Rectangle imageRect, System.Drawing.Font annotationFont, string text)
        {
            m_textBox = new System.Windows.Forms.TextBox();
            m_textBox.Parent = m_display;
            m_textBox.Multiline = true;
            bool clipped;
            System.Drawing.Rectangle rect =
                System.Drawing.Rectangle.Round(m_display.ImageToClient(imageRect, out clipped));
            m_textBox.Location = rect.Location;
            m_textBox.Size = rect.Size;
            System.Drawing.Font font = (null == annotationFont ? System.Drawing.SystemFonts.DefaultFont : annotationFont);
            // Scales the size by zoom so the text keeps its size relative to the image; a 10-point
            // font at zoom 2 becomes 20 points. This is a new Font object, separate from
            // annotationFont.
            m_textBox.Font = new System.Drawing.Font(font.FontFamily, m_display.Zoom * font.SizeInPoints, font.Style);
            m_textBox.Text = text;
            m_textBox.Focus();
        }

    
        /// <summary>
        /// Destroys a text box for entering annotation text
        /// </summary>
        public void DestroyTextBox()
        {
            m_textBox.Parent = null;
            // The box does not dispose the scaled font that CreateTextBox gave it.
            System.IDisposable font = m_textBox.Font;
            if (null != m_textBox)
                m_textBox.Dispose();
            font.Dispose();
            m_textBox = null;
        }

        /// <summary>
        /// Changes the display cursor to a specified value. 
        /// </summary>
        /// <param name="newCursor">New cursor value (can be null)</param>
        public void SetDisplayCursor(System.Windows.Forms.Cursor newCursor)
        {
            // Passing null when no cursor has been set does nothing, so repeated restores are
            // harmless.
            if (null == newCursor && m_currentCursor != null)
            {// restore the saved cursor
                m_display.Cursor = m_restoreCursor;
                m_restoreCursor = null;
                m_currentCursor = null;
            }
            else if (null != newCursor && m_currentCursor != newCursor)
            {// save the old cursor then set the new cursor
                // Only the first change captures the original cursor; setting Cross, then SizeAll,
                // then null restores the cursor shown before Cross.
                if (null == m_currentCursor)
                    m_restoreCursor = m_display.Cursor;
                m_display.Cursor = newCursor;
                m_currentCursor = newCursor;
            }
        }

        /// <summary>
        /// Changes the display cursor to the standard cursor with this Windows IDC_ number; other numbers restore the cursor.
        /// </summary>
        public void SetDisplayCursor(uint cursorID)
        {
            System.Windows.Forms.Cursor cursor = null;
            switch (cursorID)
            {
                case 32512: cursor = System.Windows.Forms.Cursors.Arrow; break;
                case 32513: cursor = System.Windows.Forms.Cursors.IBeam; break;
                case 32514: cursor = System.Windows.Forms.Cursors.WaitCursor; break;
                case 32515: cursor = System.Windows.Forms.Cursors.Cross; break;
                case 32516: cursor = System.Windows.Forms.Cursors.UpArrow; break;
                case 32642: cursor = System.Windows.Forms.Cursors.SizeNWSE; break;
                case 32643: cursor = System.Windows.Forms.Cursors.SizeNESW; break;
                case 32644: cursor = System.Windows.Forms.Cursors.SizeWE; break;
                case 32645: cursor = System.Windows.Forms.Cursors.SizeNS; break;
                case 32646: cursor = System.Windows.Forms.Cursors.SizeAll; break;
                case 32648: cursor = System.Windows.Forms.Cursors.No; break;
                case 32649: cursor = System.Windows.Forms.Cursors.Hand; break;
                case 32650: cursor = System.Windows.Forms.Cursors.AppStarting; break;
                case 32651: cursor = System.Windows.Forms.Cursors.Help; break;
            }
            // An unlisted number leaves cursor null, which takes the restore branch.
            SetDisplayCursor(cursor);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // End runs only when disposing is true, which is the case when called through
                // Dispose().
                End();
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

    }


}
