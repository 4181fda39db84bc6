using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// Summary description for AnnotationRectangleBase.
	/// </summary>
	public abstract class AnnotationRectangleBase : AnnotationRegionBase
	{
		protected Rectangle	m_rectangle;

		#region	Properties

		public Rectangle Rectangle
		{
			get { return m_rectangle; }
			set 
			{
				//	need to invalidate old and new rectangle in case
				//	the annotation's size has changed.
				OnInvalidated(); 
				m_rectangle = value;
				OnInvalidated(); 
			}
		}

		public Size Size
		{
			get { return m_rectangle.Size; }
			set
			{ 
				//	need to invalidate old and new rectangle in case
				//	the annotation's size has changed.
				OnInvalidated();
				m_rectangle.Size = value;
				OnInvalidated(); 
			}
		}

		#endregion

        /// <summary>
        /// Determines the boundary rectangle of the edited item.
        /// </summary>
        /// <param name="matrix">Transformation to the display.</param>
        /// <returns>The maximum boundary area of the editable object.</returns>
		public override Rectangle BoundingRectangleDevice(Matrix matrix)
		{
			Rectangle boardRect = m_rectangle;
			// Inflated by half the pen width plus 1 so the stroke drawn outside the rectangle is
			// included; a 4 pixel pen adds 3 on each side.
			boardRect.Inflate((int)(m_linePen.Width*0.5f+1),
				(int)(m_linePen.Width*0.5f+1));
			return GeometryHelper.TransformRectangle(boardRect, matrix);
		}

		public override bool BeginEdit(Display display, MouseImageEventArgs args, EventHandler completionEventHandler, bool newAnnotation)
		{
			if (!base.BeginEdit(display, args, completionEventHandler, newAnnotation)) return false;
			if (newAnnotation)
			{
				// A new rectangle starts with zero size at the mouse and grows by dragging the
				// bottom-right handle.
				m_rectangle = new Rectangle((int)args.ImageX, (int)args.ImageY, 0, 0);
				OnInvalidated();
				m_editContext.m_dragHandle = (short)AnnotationHandle.BottomRight;
			}
			else
			{
				// For an existing annotation the press that started the edit also fixes the drag
				// handle and the grab offset.
				HandleMouseDownImage(display, args);
			}
			return true;
		}

		#region Overrides

		/// <summary>
		/// Array of points in the coordinates of the annotation, corresponding to
		/// the handles by which the user can edit the annotation. 
		/// </summary>
		/// <param name="matrix">matrix that converts the annotation from image coordinates to device coordinates</param>
		/// <returns>array of image coordinates</returns>
		override protected System.Drawing.Point[] HandleCentres(Matrix matrix)
		{
			// Array order must match the AnnotationHandle values, since handles are looked up by
			// their index.
			System.Drawing.Point [] handleCentres = new System.Drawing.Point[8];
			int dx = m_rectangle.Width/2;
			int centreX = m_rectangle.X + dx;

			int dy = m_rectangle.Height/2;
			int centreY = m_rectangle.Y + dy;

			handleCentres[(int)AnnotationHandle.TopLeft]		= new System.Drawing.Point(m_rectangle.X, m_rectangle.Y);
			handleCentres[(int)AnnotationHandle.TopCentre]		= new System.Drawing.Point(centreX, m_rectangle.Y);
			handleCentres[(int)AnnotationHandle.TopRight]		= new System.Drawing.Point(m_rectangle.Right, m_rectangle.Y);
			handleCentres[(int)AnnotationHandle.MiddleRight]	= new System.Drawing.Point(m_rectangle.Right, centreY);
			handleCentres[(int)AnnotationHandle.BottomRight]	= new System.Drawing.Point(m_rectangle.Right, m_rectangle.Bottom);
			handleCentres[(int)AnnotationHandle.BottomCentre]	= new System.Drawing.Point(centreX, m_rectangle.Bottom);
			handleCentres[(int)AnnotationHandle.BottomLeft]		= new System.Drawing.Point(m_rectangle.X, m_rectangle.Bottom);
			handleCentres[(int)AnnotationHandle.MiddleLeft]		= new System.Drawing.Point(m_rectangle.X, centreY);
			matrix.TransformPoints(handleCentres);
			return handleCentres;
		}

		/// <summary>
		/// Return the appropriate cursor for the point.
		/// </summary>
		/// <param name="p">point in image coordinates</param>
		/// <param name="matrix">matrix that converts image coordinates to window coordinates</param>
		/// <returns>cursor for the annotation edit</returns>
		public override Cursor CursorForEdit(PointF p, Matrix matrix)
		{
			short handle = HandleContainingPoint(p, matrix);
			if (handle >= 0)
			{
				// Over a handle without resize rights the cursor shows no action rather than a
				// sizing arrow.
				if (!ToolCanResize) return Cursors.No;
				AnnotationHandle h = (AnnotationHandle)handle;
				switch (h)
				{
					case AnnotationHandle.TopLeft:
					case AnnotationHandle.BottomRight:	return Cursors.SizeNWSE;
					case AnnotationHandle.TopRight:
					case AnnotationHandle.BottomLeft:	return Cursors.SizeNESW;
					case AnnotationHandle.TopCentre:
					case AnnotationHandle.BottomCentre:	return Cursors.SizeNS;
					case AnnotationHandle.MiddleLeft:
					case AnnotationHandle.MiddleRight:	return Cursors.SizeWE;
					default:							return null;
				}
			}
			if (!ToolCanMove) return Cursors.No;
			return Cursors.Hand;
		}

		/// <summary>
		/// Move the annotation (used when the annotation is dragged with the mouse)
		/// </summary>
		/// <param name="delta">The drag distance</param>
		/// <param name="matrix">Transformation to the display</param>
		public override void MoveBy(SizeF delta, Matrix matrix)
		{
			OnInvalidated();										//	invalidate current bounding rectangle of home location
			m_rectangle.X = (int)(delta.Width + m_rectangle.X);
			m_rectangle.Y = (int)(delta.Height + m_rectangle.Y);
			OnInvalidated();										//	invalidate new bounding rectangle of home location
		}

		/// <summary>
		/// Called when the user presses the mouse button down.
		/// </summary>
		/// <param name="display">The display on which the annotation exists.</param>
		/// <param name="args">Arguments associated with the Display's MouseImage event.</param>
		public override void HandleMouseDownImage(Display display, MouseImageEventArgs args)
		{
			PointF imageLocation = args.ImageLocation;
			short handle = HandleContainingPoint(imageLocation, display.Transform);
			m_editContext.m_dragHandle = handle;
			// Offset from the rectangle's top-left to the mouse, kept so the shape does not jump
			// to the cursor during a drag; truncated to whole pixels.
			m_editContext.m_offsetPoint = new System.Drawing.Point((int) (args.ImageX-m_rectangle.X), (int)(args.ImageY-m_rectangle.Y));
		}

		/// <summary>
		/// Called when the mouse moves during editing.
		/// </summary>
		/// <param name="display">The display on which the annotation exists.</param>
		/// <param name="args">Arguments associated with the Display's MouseImage event.</param>
		public override void HandleMouseMoveImage(Display display, MouseImageEventArgs args)
		{
			if (m_editContext.m_dragHandle >= 0)						//	is the user editing the annotation?
			{
				// The point is snapped to the nearest pixel before it moves a handle.
				PointF imagePoint = System.Drawing.Point.Round(args.ImageLocation);
				PositionHandle(m_editContext.m_dragHandle, imagePoint, ResizePreservesCentre);
			}
			else														//	user is dragging the whole thing
			{
				OnInvalidated();										//	invalidate current bounding rectangle of home location
				m_rectangle.X = (int)(args.ImageX-m_editContext.m_offsetPoint.X);
				m_rectangle.Y = (int)(args.ImageY-m_editContext.m_offsetPoint.Y);
				OnInvalidated();										//	invalidate new bounding rectangle of home location
			}
		}

		public override bool HitByRectangle(RectangleF rectangle, Matrix matrix)
		{
			// The region is built from the Rectangle property, in image coordinates; the matrix is
			// not used here.
			using (Region region=new Region(Rectangle))
			using (Graphics graphics=Graphics.FromHwnd(IntPtr.Zero))
			{
				region.Intersect(rectangle);
				return !region.IsEmpty(graphics);
			}
		}
		
		/// <summary>
		/// Copies the members of this object into another one.
		/// </summary>
		/// <param name="newAnn">the object receiving the copy</param>
		protected void CloneMembers(AnnotationRectangleBase newAnn)
		{
			newAnn.m_rectangle = m_rectangle;
			// Brush and pen are shared by reference with the clone, not copied.
			newAnn.m_fillBrush = m_fillBrush;
			newAnn.m_linePen = m_linePen;
			CloneMembers((AnnotationSelectableBase)newAnn);
		}

		#endregion

		#region IAnnotationEdit

		/// <summary>
		/// Ordinates of the rectangle: 1 left, 2 right, 3 top, 4 bottom.
		/// </summary>
		[System.Runtime.CompilerServices.IndexerName("RectangleValue")]
		private int this[int index]
		{
			get
			{
				switch (index)
				{
					case 1: return m_rectangle.X;
					case 2: return m_rectangle.Right;
					case 3: return m_rectangle.Y;
					case 4: return m_rectangle.Bottom;
				}
				// Any index outside 1 to 4 reads as 0 and is ignored on write.
				return 0;
			}

			set
			{
				switch (index)
				{
					case 1:
					{
						// Moving the left edge keeps the right edge fixed: X 10, Width 20 and
						// value 5 give Width 10+20-5 = 25 and X 5, still ending at 30.
						int width = m_rectangle.Width - value;						//	figure out the new width
						m_rectangle.Width = m_rectangle.X + width;					//	keep the right edge where it was
						m_rectangle.X = value;
						break;
					}
					case 2:
					{
						m_rectangle.Width = value - m_rectangle.X;
						break;
					}
					case 3:
					{
						// Same as the left edge: the bottom stays fixed while the top moves.
						int height = m_rectangle.Height - value;					//	figure out the new height
						m_rectangle.Height = m_rectangle.Y + height;				//	keep the bottom edge where it was
						m_rectangle.Y = value;
						break;
					}
					case 4:
					{
						m_rectangle.Height = value - m_rectangle.Y;
						break;
					}
				}
			}
		}

		/// <summary>
		/// Moves the edges that the handle holds to the new position (ordinates: 1 left, 2 right, 3 top, 4 bottom).
		/// </summary>
		protected override void PositionHandle(short handle, PointF newPosition, bool preserveCentre)
		{
			OnInvalidated();
			switch ((AnnotationHandle)handle)
			{
				case AnnotationHandle.TopLeft:		MoveCoordinates(newPosition, 1, 3, preserveCentre, 2, 4); break;
				case AnnotationHandle.TopCentre:	MoveCoordinates(newPosition, 0, 3, preserveCentre, 0, 4); break;
				case AnnotationHandle.TopRight:		MoveCoordinates(newPosition, 2, 3, preserveCentre, 1, 4); break;
				case AnnotationHandle.MiddleRight:	MoveCoordinates(newPosition, 2, 0, preserveCentre, 1, 0); break;
				case AnnotationHandle.BottomRight:	MoveCoordinates(newPosition, 2, 4, preserveCentre, 1, 3); break;
				case AnnotationHandle.BottomCentre:	MoveCoordinates(newPosition, 0, 4, preserveCentre, 0, 3); break;
				case AnnotationHandle.BottomLeft:	MoveCoordinates(newPosition, 1, 4, preserveCentre, 2, 3); break;
				case AnnotationHandle.MiddleLeft:	MoveCoordinates(newPosition, 1, 0, preserveCentre, 2, 0); break;
			}
			OnInvalidated();
		}

		private void MoveOrdinate(int newValue, int index, bool preserveCentre, int oppositeIndex)
		{
			if (index > 0)
			{
				if (preserveCentre)
				{
					// Preserving the centre moves the opposite edge the other way by the same
					// amount, so the centre stays put.
					int change = this[oppositeIndex] - newValue;
					this[oppositeIndex] = this[index] + change;
				}
				this[index] = newValue;
			}
		}

		/// <summary>
		/// move coordinates. a coordinate index of zero indicates that ordinate should not move.
		/// </summary>
		private void MoveCoordinates(PointF newPoint, int indexX, int indexY, bool preserveCentre, int indexOppositeX, int indexOppositeY)
		{
			int newX = (int)newPoint.X;
			// Index 0 leaves that axis alone, as edge-centre handles move only one axis.
			if (indexX > 0)							//	index is zero if we should not move X (this happens for pure up/down movements)
			{
				if (preserveCentre)				//	some annotations preserve the centre during editing
				{
					// Opposite edge is written first while this[indexX] still holds the old value,
					// so the mirror uses the old position.
					int change = this[indexOppositeX] - newX;
					this[indexOppositeX] = this[indexX] + change;
				}
				this[indexX] = newX;
			}

			int newY = (int)newPoint.Y;
			if (indexY > 0)
			{
				if (preserveCentre)
				{
					int change = this[indexOppositeY] - newY;
					this[indexOppositeY] = this[indexY] + change;
				}
				this[indexY] = newY;
			}
		}

		#endregion
	}
}
