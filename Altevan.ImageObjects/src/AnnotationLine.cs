/*
 * Holds a straight-line annotation as two integer image-space end points and supports drawing,
 * hit-testing and mouse editing of it. Changes to the points are wrapped in OnInvalidated calls
 * before and after, so both the old and the new extent get repainted. For a new line, BeginEdit
 * puts both ends at the click and drags handle 1. Later mouse moves either drag one end through
 * PositionHandle or translate both ends using the offset recorded at mouse down. Handle 0 is the
 * From point and handle 1 is the To point.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Altevan.ImageObjects
{
    // Encapsulation of line plotted on top of image
    public class AnnotationLine : AnnotationLineBase
    {
        protected System.Drawing.Point m_fromPoint;
        protected System.Drawing.Point m_toPoint;

        #region Properties

        // Starting point in image coordinates 
        public System.Drawing.Point From
        {
            get 
            { 
                return m_fromPoint; 
            }
            set
            {
                // Invalidating before and after the change lets listeners repaint the area the
                // line leaves as well as the area it enters.
                OnInvalidated();
                m_fromPoint = value;
                OnInvalidated();
            }
        }

        // Ending point in image coordinates 
        public System.Drawing.Point To
        {
            get 
            { 
                return m_toPoint; 
            }
            set
            {
                OnInvalidated();
                m_toPoint = value;
                OnInvalidated();
            }
        }

        // Helpers for corresponding properties on underlying Rectangle object
        public int Width
        {
            // Width and Height are signed: a To point left of or above From gives negative values,
            // and the setters keep From fixed and move only To.
            get { return m_toPoint.X - m_fromPoint.X; }
            set
            {
                OnInvalidated();
                m_toPoint.X = m_fromPoint.X + value;
                OnInvalidated();
            }
        }

        public int Height
        {
            get { return m_toPoint.Y - m_fromPoint.Y; }
            set
            {
                OnInvalidated();
                m_toPoint.Y = m_fromPoint.Y + value;
                OnInvalidated();
            }
        }

        public Size Size
        {
            get
            {
                return new Size(m_toPoint.X - m_fromPoint.X, m_toPoint.Y - m_fromPoint.Y);
            }
            set
            {
                OnInvalidated();
                // Point plus Size offsets From, so From (10,10) with Size (5,-3) gives To (15,7).
                m_toPoint = m_fromPoint + value;
                OnInvalidated();
                OnInvalidated();
            }
        }

        #endregion

        public AnnotationLine(System.Drawing.Point from, Size size, Color color)
        {
            m_fromPoint = from;
            // Goes through the Size property, so To is derived from the From point just stored;
            // From must be assigned first.
            Size = size;
            Color = color;
        }

        public AnnotationLine(System.Drawing.Point from, Size size)
        {
            m_fromPoint = from;
            Size = size;
        }

        public AnnotationLine(System.Drawing.Point from, System.Drawing.Point to, Color color)
        {
            m_fromPoint = from;
            m_toPoint = to;
            Color = color;
        }

        public AnnotationLine(System.Drawing.Point from, System.Drawing.Point to)
        {
            m_fromPoint = from;
            m_toPoint = to;
        }

        public AnnotationLine()
        {
        }

        public override void Draw(Graphics graphics)
        {
            // Draw the line object
            graphics.DrawLine(m_linePen, m_fromPoint, m_toPoint);

            if (Selected)
                DrawHandles(graphics);
        }

        public override Rectangle BoundingRectangleDevice(Matrix matrix)
        {
            Rectangle rect = new Rectangle(m_fromPoint.X, m_fromPoint.Y, m_toPoint.X - m_fromPoint.X, m_toPoint.Y - m_fromPoint.Y);
            // The raw rectangle has negative width or height when To lies left of or above From,
            // so it goes through getPositiveRectangle before inflation.
            rect = rect.getPositiveRectangle();

            // Widen the rectangle to include the line width
            rect.Inflate((int)(m_linePen.Width * 0.5f), (int)(m_linePen.Width * 0.5f));
            // The half pen width is truncated, so a 3-pixel pen widens each side by 1; the result
            // is then mapped to device coordinates.
            return GeometryHelper.TransformRectangle(rect, matrix);
        }

        public override bool HitByRectangle(RectangleF rect, Matrix matrix)
        {
            // A zero-length line is tested as a single point instead of through a widened path.
            if (m_fromPoint == m_toPoint)
                return rect.Contains(m_fromPoint.X, m_fromPoint.Y);

            // Use a vector path that implements the line and 
            //  combine with the supplied rectangle
            GraphicsPath path = new GraphicsPath();
            path.AddLine(m_fromPoint, m_toPoint);
            // Widening by the drawing pen makes the hit area the stroked band, so rectangles
            // within about half the pen width of the line count as hits.
            path.Widen(m_linePen);

            Region region = new Region(path);
            bool intersects = region.IsVisible(rect);

            path.Dispose(); 
            region.Dispose();

            return intersects;
        }

        public override IAnnotationEdit Clone()
        {
            AnnotationLine newAnn = new AnnotationLine();
            newAnn.m_linePen = m_linePen;
            newAnn.m_fromPoint = m_fromPoint;
            newAnn.m_toPoint = m_toPoint;

            CloneMembers(newAnn);
            return newAnn;
        }
    
        public override Cursor CursorForEdit(PointF p, Matrix matrix)
        {
            // Over a handle the cursor shows whether resizing is allowed; elsewhere it shows
            // whether the line can be moved.
            short hit = HandleContainingPoint(p, matrix);
            if (hit >= 0)
                return (ToolCanResize ? Cursors.SizeAll : Cursors.No);

            if (ToolCanMove)
                return Cursors.Hand;
            else
                return Cursors.No;
        }

        public override void MoveBy(SizeF delta, Matrix matrix)
        {
            OnInvalidated();
            // The float delta is rounded to whole pixels, and both ends get the same offset, so
            // the line's length and direction stay unchanged.
            Size intDelta = Size.Round(delta);
            m_fromPoint += intDelta;
            m_toPoint += intDelta;
            OnInvalidated();
        }

        public override bool BeginEdit(Display display, MouseImageEventArgs args, EventHandler completionEventHandler, bool newAnnotation)
        {
            // Call base first
            if (!base.BeginEdit(display, args, completionEventHandler, newAnnotation))
                return false;

            // A new line starts as a point at the click, and handle 1 is set so that the following
            // drag moves the To end while From stays at the click. An existing line instead
            // records the handle or move offset through HandleMouseDownImage.
            if (newAnnotation)
            {
                // Save starting point (no second point yet, so line is drawn as a point)
                m_fromPoint = new System.Drawing.Point((int)args.ImageX, (int)args.ImageY);
                m_toPoint = m_fromPoint;
                OnInvalidated();
                m_editContext.m_dragHandle = 1;
            }
            else
                HandleMouseDownImage(display, args);

            return true;
        }

        protected override void PositionHandle(short handle, PointF newPosition, bool preserveCentre)
        {
            switch (handle)
            {
                case 0: // From point
                case 1: // To point
                    OnInvalidated();
                    // These hold the sum of both ends, twice the midpoint, so the centre is kept
                    // without halving: with From (0,0) and To (10,4), moving From to (2,1) puts To
                    // at (8,3), and the midpoint stays at (5,2).
                    int centreX = m_toPoint.X + m_fromPoint.X;
                    int centreY = m_toPoint.Y + m_fromPoint.Y;
                    if (handle == 0)
                    {
                        // From point moved
                        m_fromPoint = System.Drawing.Point.Round(newPosition);
                        if (preserveCentre)
                        {
                            m_toPoint.X = centreX - m_fromPoint.X;
                            m_toPoint.Y = centreY - m_fromPoint.Y;
                        }
                    }
                    else
                    {
                        // To point moved
                        m_toPoint = System.Drawing.Point.Round(newPosition);
                        if (preserveCentre)
                        {
                            m_fromPoint.X = centreX - m_toPoint.X;
                            m_fromPoint.Y = centreY - m_toPoint.Y;
                        }
                    }
                    OnInvalidated();
                    break;
            }
        }

        protected override System.Drawing.Point[] HandleCentres(Matrix matrix)
        {
            // Return control handle centres for line object
            System.Drawing.Point[] handleCentres = new System.Drawing.Point[2];

            handleCentres[0] = m_fromPoint;
            handleCentres[1] = m_toPoint;
            // Handle centres are returned in device coordinates, so hit tests against them use the
            // display transform.
            matrix.TransformPoints(handleCentres);
            return handleCentres;
        }

        public override void HandleMouseDownImage(Display display, MouseImageEventArgs args)
        {
            PointF location = args.ImageLocation;
            // A result below zero means no handle was hit, which makes later mouse moves translate
            // the whole line.
            short handle = HandleContainingPoint(location, display.Transform);
            m_editContext.m_dragHandle = handle;
            // The click's offset from From is kept so that moving the line keeps the grabbed spot
            // under the cursor: From (10,10) clicked at (14,13) stores (4,3).
            m_editContext.m_offsetPoint = new System.Drawing.Point((int)(args.ImageX - m_fromPoint.X), (int)(args.ImageY - m_fromPoint.Y));
        }

        public override void HandleMouseMoveImage(Display display, MouseImageEventArgs args)
        {
            if (m_editContext.m_dragHandle >= 0)
            {
                PointF newPoint = System.Drawing.Point.Round(args.ImageLocation);
                PositionHandle(m_editContext.m_dragHandle, newPoint, ResizePreservesCentre);
            }
            else
            {
                OnInvalidated();
                // The current extent is captured first, so To can be rebuilt from the new From,
                // which is the cursor minus the stored offset.
                int dx = m_toPoint.X - m_fromPoint.X;
                int dy = m_toPoint.Y - m_fromPoint.Y;

                m_fromPoint.X = (int)(args.ImageX - m_editContext.m_offsetPoint.X);
                m_toPoint.X = m_fromPoint.X + dx;
                m_fromPoint.Y = (int)(args.ImageY - m_editContext.m_offsetPoint.Y);
                m_toPoint.Y = m_fromPoint.Y + dy;
                OnInvalidated();
            }
        }
    }
}
