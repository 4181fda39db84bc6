using System.Drawing;
using System.Drawing.Drawing2D;

namespace Altevan.ImageObjects
{
    // Encapsulation of rectangle plotted on top of image.
    // Most functionality is inherited from AnnotationRectangleBase object.
    public class AnnotationRectangle : AnnotationRectangleBase
    {
        public AnnotationRectangle()
        {
        }

        public AnnotationRectangle(Rectangle rectangle, Color color)
        {
            m_rectangle = rectangle;
            Color = color;
        }

        public override void Draw(Graphics graphics)
        {
            // The fill is painted before the outline, so it does not cover the inner half of its
            // stroke.
            Brush fillBrush = m_fillBrush;
            if (fillBrush != null)
                graphics.FillRectangle(fillBrush, m_rectangle);

            graphics.DrawRectangle(m_linePen, m_rectangle);

            if (Selected)
                DrawHandles(graphics);
        }

        public override bool HitByRectangle(RectangleF hitRect, Matrix matrix)
        {
            Rectangle rect = Rectangle.Round(hitRect);
            // Only the bounding rectangle is tested, so a click inside an unfilled rectangle still
            // hits it.
            return m_rectangle.IntersectsWith(rect);
        }

        public override IAnnotationEdit Clone()
        {
            AnnotationRectangle newAnn = new AnnotationRectangle();
            CloneMembers(newAnn);
            return newAnn;
        }
    }
}
