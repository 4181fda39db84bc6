/*
 * Draws a Patch as horizontal one-pixel-high runs with a single pen and reports its inflated
 * device-space extent for repainting. Property setters raise Invalidated, and Invalidate uses
 * BoundingRectangleDevice to repaint the control region under a given transform. An absent or
 * empty patch draws nothing and has an empty extent.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Altevan.ImageObjects
{
    public class AnnotationPatch : IAnnotation
    {
        protected Pen m_linePen;
        protected Patch m_patch;

    #region Properties

        public Patch Patch
        {
            get { return m_patch; }
            set 
            {
                OnInvalidated();
                m_patch = value; 
                OnInvalidated();
            }
        }

        public Color Color
        {
            get { return m_linePen.Color; }
            set
            {
                // The colour is set on the existing Pen object, so any other holder of that same
                // Pen sees the change too.
                m_linePen.Color = value;
                OnInvalidated();
            }
        }

        public Pen LinePen
        {
            get { return m_linePen; }
            set
            {
                m_linePen = value;
                OnInvalidated();
            }
        }

    #endregion

        public AnnotationPatch(Patch patch, Color colour)
        {
            m_patch = patch;
            m_linePen = new Pen(colour);
        }

        public AnnotationPatch(Patch patch)
        {
            m_patch = patch;
            m_linePen = new Pen(Color.White);
        }

        public AnnotationPatch()
        {
            m_patch = null;
            m_linePen = new Pen(Color.White);
        }

        public virtual void Draw(Graphics graphics)
        {
            int y = 0;
            int xStart = 0;
            int xEnd = 0;

            if (m_patch != null)
            {
                // Each Next call fills y, xStart and xEnd with one run and returns false when no
                // runs are left; each run is drawn as a line along row y.
                PatchSequencer psq = new PatchSequencer(m_patch);

                if (psq.Next(ref y, ref xStart, ref xEnd))
                {
                    do
                    {
                        graphics.DrawLine(m_linePen, xStart, y, xEnd, y);
                    } while (psq.Next(ref y, ref xStart, ref xEnd));
                }
            }
        }

        public virtual event InvalidatedEventHandler Invalidated;
        public virtual void OnInvalidated()
        {
            if (Invalidated != null)
                Invalidated(this, EventArgs.Empty);
        }

        public virtual void Invalidate(Control control, Matrix matrix)
        {
            Rectangle rect = BoundingRectangleDevice(matrix);
            // Only the region the patch covers on the control is invalidated, not the whole
            // control.
            control.Invalidate(rect);
        }

        public virtual Rectangle BoundingRectangleDevice(Matrix matrix)
        {
            if (m_patch == null)
                return Rectangle.Empty;

            if (m_patch.IsEmpty)
                return Rectangle.Empty;

            int xMin, xMax, yMin, yMax;
            m_patch.GetXYLimits(out xMin, out xMax, out yMin, out yMax);

            // The limits are turned into a rectangle with FromLTRB and then widened on each side
            // by half the pen width, truncated, so the stroke at the edges stays inside.
            Rectangle rect = Rectangle.FromLTRB(xMin, yMin, xMax, yMax);
            rect.Inflate((int)(m_linePen.Width * 0.5f), (int)(m_linePen.Width * 0.5f));
            return GeometryHelper.TransformRectangle(rect, matrix);
        }
    }
}
