/*
 * Draws an ellipse annotation inside the rectangle kept by the base class, filling it first when a
 * fill brush is set. It hit-tests the ellipse by building a GraphicsPath region from the same
 * rectangle. A point hit tests a one-pixel square, and for a selected ellipse a click on a resize
 * handle also counts.
 */
using System.Drawing.Drawing2D;
using System.Drawing;

namespace Altevan.ImageObjects
{
    // Encapsulation of ellipse plotted on top of image.
    // Implementation is based on that for the Rectangle, so designed
    //  as a subclass of AnnotationRectangleBase
    public class AnnotationEllipse : AnnotationRectangleBase
    {
        public AnnotationEllipse()
        {
        }

        // Circle of the given radius about the centre.
        public AnnotationEllipse(System.Drawing.Point centre, int radius, Color color)
        {
            // The circle's bounding square is centred on centre: centre (50,40) with radius 10
            // gives left 40, top 30, and width and height 20.
            m_rectangle = new Rectangle(centre.X - radius, centre.Y - radius, 2 * radius, 2 * radius);
            Color = color;
        }

        public override void Draw(Graphics graphics)
        {
            Brush fillBrush = m_fillBrush;
            if (fillBrush != null)
                graphics.FillEllipse(fillBrush, m_rectangle);

            graphics.DrawEllipse(m_linePen, m_rectangle);

            if (Selected)
                DrawHandles(graphics);
        }

        public override bool HitByRectangle(RectangleF rect, Matrix matrix)
        {
            GraphicsPath path = new GraphicsPath();
            path.AddEllipse(m_rectangle);

            Region region = new Region(path);
            // IsVisible is true when any part of rect overlaps the ellipse's area.
            bool intersects = region.IsVisible(rect);
            region.Dispose();
            path.Dispose();

            return intersects;
        }

        public override IAnnotationEdit Clone()
        {
            AnnotationEllipse newAnn = new AnnotationEllipse();
            CloneMembers(newAnn);
            return newAnn;
        }

        public override bool HitByPoint(PointF point, Matrix matrix)
        {
            RectangleF rect = new RectangleF(point.X, point.Y, 1.0f, 1.0f);
            if (!Selected)
                return HitByRectangle(rect, matrix);

            // Handles are checked before the shape, so a handle lying outside the ellipse curve
            // still hits.
            if (HandleContainingPoint(point, matrix) >= 0)
                return true;

            return HitByRectangle(rect, matrix);
        }
    }
}
