using System.Windows.Forms;
using System.Drawing;

namespace Altevan.ImageObjects
{
    /// <summary>
    /// Mouse event data that also carries the pointer's position inside the displayed image.
    /// </summary>
    public class MouseImageEventArgs : MouseEventArgs
    {
        #region Internal data members

        /// <summary>
        /// Whether mouse is inside the displayed image.
        /// </summary>
        protected bool m_insideImage;

        /// <summary>
        /// X position of mouse within the image (only valid if m_insideImage is true)
        /// </summary>
        protected float m_imageX;

        /// <summary>
        /// Y position of mouse within the image (only valid if m_insideImage is true)
        /// </summary>
        protected float m_imageY;

        #endregion

        #region Public methods

        public MouseImageEventArgs(MouseButtons button, int clicks, int x, int y, int delta, bool insideImage, float imageX, float imageY)
            : base(button, clicks, x, y, delta)
        {
            m_insideImage = insideImage;
            m_imageX = imageX;
            m_imageY = imageY;
        }

        /// <summary>
        /// Whether the mouse is located over the image.
        /// </summary>
        public bool InsideImage
        {
            get
            {
				return m_insideImage;
            }
        }

        /// <summary>
        /// X position of the mouse over the image.  This is undefined if the mouse is not over the image.
        /// </summary>
        public float ImageX
        {
            get
            {
                return m_imageX;
            }
        }

        /// <summary>
        /// Y position of the mouse over the image.  This is undefined if the mouse is not over the image.
        /// </summary>
        public float ImageY
        {
            get
            {
                return m_imageY;
            }
        }

        /// <summary>
        /// XY position of the mouse over the image.  This is undefined if the mouse is not over the image.
        /// </summary>
        public PointF ImageLocation
        {
            get
            {
                // Built from the same fields as ImageX and ImageY, so it is equally undefined when
                // InsideImage is false.
                return new PointF(m_imageX,m_imageY);
            }
        }

        #endregion
    }
}
