/*
 * Keeps a polygon annotation as an ordered list of integer image-space vertices, drawing it filled
 * and outlined and hit-testing it through a GraphicsPath region. For a new polygon, BeginEdit
 * starts with two equal points and drags the second. Moving with the left button held appends
 * points, and each mouse up adds one more, until a point returns near the start after the path has
 * gone far enough away, or until the user double-clicks. HandleDoubleClick then closes the
 * outline, passes it through FilterCurve and ends the edit. An existing polygon is edited by
 * dragging a vertex handle or by moving every vertex together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Altevan.ImageObjects
{
    // Encapsulation of a polygon on top of an image
    public class AnnotationPolygon : AnnotationRegionBase
    {
        protected List<System.Drawing.Point> m_points;

        #region Properties

        // Points that define the polygon facets
        public List<System.Drawing.Point> Points
        {
            get 
            { 
                return m_points; 
            }
            set
            {
                OnInvalidated();
                m_points = value;
                OnInvalidated();
            }
        }

        #endregion

        public AnnotationPolygon()
        {
            m_points = new List<System.Drawing.Point>();
        }

        public AnnotationPolygon(List<System.Drawing.Point> points, Color color)
        {
            m_points = points;
            Color = color;
        }

        public override void Draw(Graphics graphics)
        {
            // With fewer than two vertices nothing is drawn, not even handles.
            if (m_points.Count >= 2)
            {
                // Convert vector to array for DrawPolygon call
                System.Drawing.Point[] vertices = m_points.ToArray();
                // The fill goes first so the outline is drawn whole over it.
                Brush fillBrush = m_fillBrush;
                if (fillBrush != null)
                    graphics.FillPolygon(fillBrush, vertices);

                graphics.DrawPolygon(m_linePen, vertices);

                if (Selected)
                    DrawHandles(graphics);
            }
        }

        public override Rectangle BoundingRectangleDevice(Matrix matrix)
        {
            // Extent of polygon is trivial to determine
            bool firstPoint = false;
            int xMax = 0, xMin = 0;
            int yMax = 0, yMin = 0;
            // The first vertex seeds all four limits, and later vertices widen them. An empty list
            // leaves the limits at zero, giving a zero-size rectangle at the origin before
            // inflation.
            foreach (System.Drawing.Point point in m_points)
            {
                if (firstPoint)
                {
                    if (point.X < xMin)
                        xMin = point.X;
                    else if (point.X > xMax)
                        xMax = point.X;

                    if (point.Y < yMin)
                        yMin = point.Y;
                    else if (point.Y > yMax)
                        yMax = point.Y;
                }
                else
                {
                    xMax = point.X;
                    xMin = xMax;
                    yMax = point.Y;
                    yMin = yMax;
                    firstPoint = true;
                }
            }

            Rectangle rect = Rectangle.FromLTRB(xMin, yMin, xMax, yMax);
            // Each side grows by half the pen width plus one, truncated: a 2-pixel pen inflates by
            // 2, and a 3-pixel pen also by 2.
            rect.Inflate((int)(m_linePen.Width * 0.5f + 1.0f), (int)(m_linePen.Width * 0.5f + 1.0f));
            return GeometryHelper.TransformRectangle(rect, matrix);
        }

        public override bool HitByRectangle(RectangleF rect, Matrix matrix)
        {
            // With fewer than two vertices no path region is built and nothing is hit.
            if (m_points.Count < 2)
                return false;

            // Use a vector path that implements the polygon and 
            //  combine with the supplied rectangle
            GraphicsPath path = new GraphicsPath();
            System.Drawing.Point[] vertices = m_points.ToArray();
            path.AddPolygon(vertices);

            Region region = new Region(path);
            // IsVisible is true when any part of rect overlaps the polygon's interior area.
            bool intersects = region.IsVisible(rect);
            path.Dispose(); 
            region.Dispose();

            return intersects;
        }

        public override IAnnotationEdit Clone()
        {
            AnnotationPolygon newAnn = new AnnotationPolygon();
            CloneMembers(newAnn);
            return newAnn;
        }

        public override bool BeginEdit(Display display, MouseImageEventArgs args, EventHandler completionEventHandler, bool newAnnotation)
        {
            if (!base.BeginEdit(display, args, completionEventHandler, newAnnotation))
                return false;

            // The handler stays attached until the edit ends: HandleDoubleClick and the non-new
            // branch of HandleMouseUpImage both detach it before ending the edit.
            m_editContext.m_display.DoubleClick += new EventHandler(HandleDoubleClick);

            if (newAnnotation)
            {
                // Start new polygon with two identical points
                m_points.Clear();
                m_points.Add(new System.Drawing.Point((int)args.ImageX, (int)args.ImageY));
                m_points.Add(new System.Drawing.Point((int)args.ImageX, (int)args.ImageY));
                m_editContext.m_dragHandle = 1;
            }
            else
            {
                PointF location = args.ImageLocation;
                short handle = HandleContainingPoint(location, display.Transform);
                m_editContext.m_dragHandle = handle;
                m_editContext.m_lastPoint = args.ImageLocation;
                // The click's offset from the first vertex is stored so that moving the polygon
                // keeps that same offset between the cursor and vertex 0.
                m_editContext.m_offsetPoint = new System.Drawing.Point((int)(args.ImageX - m_points[0].X), (int)(args.ImageY - m_points[0].Y));
            }

            return true;
        }

        public override Cursor CursorForEdit(PointF p, Matrix matrix)
        {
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
            Size intDelta = Size.Round(delta);
                    
            // Move all points in the polygon
            int size = m_points.Count;
            for (int pointNdx = 0; pointNdx < size; pointNdx++)
                m_points[pointNdx] += intDelta;

            OnInvalidated();
        }

        protected override System.Drawing.Point[] HandleCentres(Matrix matrix)
        {
            // Return control handle centres for polygon object
            System.Drawing.Point[] handleCentres = new System.Drawing.Point[m_points.Count];
            // There is one handle per vertex, copied into an array so that transforming to device
            // coordinates does not alter the stored points.
            m_points.CopyTo(handleCentres, 0);
            matrix.TransformPoints(handleCentres);
            return handleCentres;
        }

        protected override void PositionHandle(short handle, PointF newPosition, bool preserveCentre)
        {
            // Out-of-range handles are ignored, and preserveCentre has no effect here since only a
            // single vertex moves.
            if ((handle >= 0) && (handle < m_points.Count))
            {
                OnInvalidated();
                m_points[handle] = System.Drawing.Point.Round(newPosition);
                OnInvalidated();
            }
        }

        /// <summary>
        /// Nothing is needed here, because BeginEdit already records the handle and the offset for
        /// an existing polygon.
        /// </summary>
        public override void HandleMouseDownImage(Display display, MouseImageEventArgs args)
        {
        }

        public override void HandleMouseMoveImage(Display display, MouseImageEventArgs args)
        {
            PointF location = args.ImageLocation;

            // While a new polygon is drawn with the left button held, each move adds a vertex
            // unless it repeats the last one, and a closed outline finishes the polygon.
            if (m_editContext.m_newAnnotation && args.Button == MouseButtons.Left)
            {
                m_editContext.SetDisplayCursor(Cursors.Cross);
                if (AddNewPoint(display, args, false))
                    HandleDoubleClick(display, args);
            }
            else if (m_editContext.m_dragHandle >= 0)
            {
                m_editContext.SetDisplayCursor(Cursors.SizeAll);

                PositionHandle(m_editContext.m_dragHandle, location, ResizePreservesCentre);
            }
            else
            {
                SizeF dCursor = new SizeF();
                // The delta puts vertex 0 at the cursor minus the stored offset: vertex 0 at
                // (10,10), offset (5,2) and cursor (25,20) give a delta of (10,8), which moves
                // vertex 0 to (20,18).
                dCursor.Width = (location.X - m_points[0].X) - m_editContext.m_offsetPoint.X;
                dCursor.Height = (location.Y - m_points[0].Y) - m_editContext.m_offsetPoint.Y;
                MoveBy(dCursor, display.Transform);
            }
        }

        public override void HandleMouseUpImage(Display display, MouseImageEventArgs args)
        {
            // A mouse up after the edit has ended, e.g. by a double-click, has nothing to finish.
            if (m_editContext == null)
                return;
            PointF location = args.ImageLocation;
            m_editContext.SetDisplayCursor(CursorForEdit(location, display.Transform));

            // For a new polygon each mouse up adds a vertex even if it repeats the last one; any
            // other edit ends on mouse up.
            if ((m_editContext != null) && m_editContext.m_newAnnotation)
            {
                if (AddNewPoint(display, args, true))
                    HandleDoubleClick(display, args);
            }
            else
            {
                // Base EndEdit does not know the double-click handler added in BeginEdit.
                m_editContext.m_display.DoubleClick -= new EventHandler(HandleDoubleClick);
                EndEdit();
            }
        }
        
        // To handle the complexity of objects under MFC, Annotation objects copy their member
        //  variables, but retain a pointer to a single copy of the Edit context. The absence
        //  of multiple inheritance in .NET precludes this, so we need to ensure
        //  that the code exits here if the edit context is not set.
        public void HandleDoubleClick(Object sender, EventArgs args)
        {
            if (m_editContext != null)
            {
                if (m_points.Count > 0)
                {
                    OnInvalidated();
                    // Appending a copy of the first vertex closes the outline before filtering.
                    m_points.Add(m_points[0]);
                    // The vertices are copied into a Points curve and passed to FilterCurve with
                    // 0.0f, then read back into m_points with each coordinate truncated to int.
                    Points curve = new Points();
                    int size = m_points.Count;
                    for (int pointNdx = 0; pointNdx < size; pointNdx++)
                        curve.Add(new Point(m_points[pointNdx].X, m_points[pointNdx].Y));

                    curve.FilterCurve(curve, 0.0f);

                    m_points.Clear();
                    int curveSize = curve.Count;
                    for (int offset = 0; offset < curveSize; offset++)
                    {
                        System.Drawing.Point point = new System.Drawing.Point((int)curve[offset].x, (int)curve[offset].y);
                        m_points.Add(point);
                    }

                    OnInvalidated();
                }

                // This class does not override EndEdit to remove the handler, so each place that
                // ends the edit removes it first.
                m_editContext.m_display.DoubleClick -= new EventHandler(HandleDoubleClick);
                base.EndEdit();
            }
        }

        protected bool AddNewPoint(Display display, MouseImageEventArgs args, bool acceptDuplicates)
        {
            bool closedCircuit = false;
            System.Drawing.Point point = new System.Drawing.Point((int)args.ImageX, (int)args.ImageY);

            // Avoid accidental duplicates
            int ptCount = m_points.Count;
            // A repeat of the last vertex is skipped unless duplicates are accepted. ptCount is
            // the count before adding, so the list must hold at least one point.
            if (acceptDuplicates || (point != m_points[ptCount - 1]))
            {
                OnInvalidated();
                m_points.Add(point);

                // Annotation is complete if the new point lies within 20 pixels of the start point
                //  and an earlier point lies more than 30 pixels away from the start point
                System.Drawing.Point ptStart = m_points[0];
                int dx = point.X - ptStart.X;
                int dy = point.Y - ptStart.Y;
                // Squared distances avoid a square root. The outline closes when the new point is
                // under 20 pixels from the start and some vertex between them is over 30 pixels
                // away: start (0,0), earlier vertex (40,0) and new point (10,5) give 125 < 400 and
                // 1600 > 900, so it closes.
                if (dx * dx + dy * dy < 20 * 20)
                {
                    // The loop covers indices ptCount-1 down to 1, skipping the start and the
                    // point just added.
                    for (int offset = ptCount - 1; offset > 0; offset--)
                    {
                        System.Drawing.Point ptTestPoint = m_points[offset];
                        dx = ptStart.X - ptTestPoint.X;
                        dy = ptStart.Y - ptTestPoint.Y;
                        if (dx * dx + dy * dy > 30 * 30)
                        {
                            closedCircuit = true;
                            break;
                        }
                    }
                }

                // ptCount is now the index of the added point, so that point becomes the handle
                // dragged by later moves.
                m_editContext.m_dragHandle = (short)(ptCount);
                OnInvalidated();
            }
            return closedCircuit;
        }

        protected void CloneMembers(AnnotationPolygon newAnn)
        {
            // AddRange copies the vertices into the list the clone's constructor created, while
            // the brush and pen are shared references.
            newAnn.m_points.AddRange(m_points);
            newAnn.m_fillBrush = m_fillBrush;
            newAnn.m_linePen = m_linePen;

            CloneMembers((AnnotationSelectableBase)newAnn);
        }
    }
}
