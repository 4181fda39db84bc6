using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// Summary description for AnnotationSelectableBase.
	/// </summary>
	public abstract class AnnotationSelectableBase:IAnnotationEdit
	{
		/// <summary>
		/// Bitflags used to control the state of the annotation.
		/// </summary>
		[Flags()] enum BitFields
		{
            /// <summary>
            /// Bit values are fixed powers of two so that a single byte holds every flag; any new
            /// flag must stay below 1&lt;&lt;8 or the byte casts drop it.
            /// </summary>
            ToolCanMove     = 1<<5,     //  The annotation tool can move this annotation, i.e. will get OnMouseDown/Move/Up
            ToolCanResize   = 1<<4,     //  The annotation tool can resize this annotation.
            ToolCanDelete   = 1<<3,     //  The annotation tool can delete this annotation.
            ToolCanClone    = 1<<2,     //  The annotation tool can clone this annotation.
            ToolCanSelect   = 1<<1,     //  The annotation tool can select this annotation.
            Selected        = 1<<0,     //  This annotation is selected
            ResizePreservesCentre = 1<<6//  When the rectangle is resized the centre stays still            
		}

		public virtual event InvalidatedEventHandler Invalidated;
		protected AnnotationEditContext m_editContext=null;				//	contains information for an ongoing edit operation
		/// <summary>
		/// New annotations allow every tool operation but start unselected and without
		/// centre-preserving resize.
		/// </summary>
		private byte m_bitfield=(byte)BitFields.ToolCanMove |
			(byte)BitFields.ToolCanResize | 
			(byte)BitFields.ToolCanDelete | 
			(byte)BitFields.ToolCanClone | 
			(byte)BitFields.ToolCanSelect;

		/// <summary>
		/// Draw the annotation. Use graphics.Transform for the coordinate transformation.
		/// </summary>
		/// <param name="graphics">Use graphics.Transform for the coordinate transformation.</param>
		public abstract void Draw(Graphics graphics);

		/// <summary>
		/// Rectangle in display coordinates. 
		/// Useful if you want to graphics.InvalidateRectangle, for example.
		/// </summary>
		/// <param name="matrix">transformation to the display</param>
		/// <returns>Rectangle occupied by the annotation on the display.</returns>
		public abstract Rectangle BoundingRectangleDevice(Matrix matrix);

		/// <summary>
		/// Device rectangle of an extent already measured on the device, such as the union of a
		/// group's items; it adds no pen or handles of its own.
		/// </summary>
		protected Rectangle BoundingRectangleDevice(Rectangle deviceRectangle, Matrix matrix)
		{
			return deviceRectangle;
		}

		/// <summary>
		/// Does the rectangle touch any part of the annotation?
		/// </summary>
		/// <param name="rectangle">Rectangle in image coordinates</param>
		/// <param name="matrix">Transformation to the display</param>
		/// <returns>True if the rectangle touches any part of the annotation</returns>
		public abstract bool HitByRectangle(RectangleF rectangle, Matrix matrix);

		/// <summary>
		/// Returns a copy of the annotation.
		/// </summary>
		/// <returns>copy of the annotation</returns>
		public abstract IAnnotationEdit Clone();

		/// <summary>
		/// Cursor to be presented for a point in the annotation.
		/// </summary>
		/// <param name="p">image location</param>
		/// <param name="matrix">transformation from image to window</param>
		/// <returns>returns null if the cursor is not over the annotation, or 
		/// returns a cursor associated with the part of the annotation at was hit.</returns>
		public abstract Cursor CursorForEdit(PointF p, Matrix matrix);

		/// <summary>
		/// Move the annotation (used when the annotation is dragged with the mouse)
		/// </summary>
		/// <param name="delta">The drag distance</param>
		/// <param name="matrix">Transformation to the display</param>
		public abstract void MoveBy(SizeF delta, Matrix matrix);

		/// <summary>
		/// Called when the user releases the mouse button; completes the annotation.
		/// </summary>
		protected virtual void EndEdit()
		{
			// Unsubscribing with a new delegate instance works because delegate removal matches on
			// target and method, so these undo the three subscriptions made in BeginEdit.
			m_editContext.m_display.MouseDownImage -= 
				new MouseDownImageEventHandler(HandleMouseDownImage);
			m_editContext.m_display.MouseMoveImage -= 
				new MouseMoveImageEventHandler(HandleMouseMoveImage);
			m_editContext.m_display.MouseUpImage -= 
				new MouseUpImageEventHandler(HandleMouseUpImage);
			// The edit context is dropped after disposal so later EditContext* accessors fail
			// rather than reuse a finished edit.
			if (m_editContext != null) m_editContext.Dispose();
			m_editContext = null;
		}

		/// <summary>
		/// Array of points in the coordinates of the annotation, corresponding to
		/// the handles by which the user can edit the annotation. 
		/// </summary>
		/// <param name="matrix">Transformation to the display</param>
		/// <returns>array of image coordinates</returns>
		protected abstract System.Drawing.Point[] HandleCentres(Matrix matrix);

		/// <summary>
		/// Adjust the position of the specified handle.
		/// </summary>
		/// <param name="handle">as returned by HandleContainingPoint</param>
		/// <param name="newPosition">The new image location (snapped to the nearest pixel).</param>
		/// <param name="preserveCentre">true if shape should be reflected about its centre</param>
		protected abstract void PositionHandle(short handle, PointF newPosition, bool preserveCentre);

		/// <param name="imageLocation">location in image coordinates</param>
		/// <returns>handle number, or -1 if not found</returns>
		protected virtual short HandleContainingPoint(PointF imageLocation, Matrix matrix)
		{
			// Result stays -1 when the point lies over no handle, which callers treat as a move of
			// the whole annotation.
			short handle=-1;
			// The point is taken to device coordinates because handle rectangles are measured in
			// screen pixels, not image pixels.
			PointF[] points=new PointF[1]{imageLocation};
			matrix.TransformPoints(points);
			PointF testPoint=points[0];
			System.Drawing.Point[] handleCentres=this.HandleCentres(matrix);
			// The first matching handle wins, so where handles overlap on a tiny shape the lower
			// index takes the hit.
			for (short i=0; i<handleCentres.Length; i++)
			{
				Rectangle handleRect = this.HandleRectangleAt(handleCentres[i]);
				if (handleRect.Contains(System.Drawing.Point.Round(testPoint)))
				{
					handle = i;
					break;
				}
			}
			return handle;
		}

		protected static short HandleSize
		{
			// Odd size gives the handle a centre pixel: HandleSize/2 is 3, so a centre at (10,10)
			// gives a rectangle from (7,7) of 7 by 7.
			get { return 7; }
		}

		/// <summary>
		/// Allows the annotation to draw in the area outside the image (typically drawing the handles, if selected).
		/// Annotation editing classes will draw handles if the Selected property is true.
		/// You may wish to check the graphics.Transform and return from the function if the handles are not being drawn.
		/// </summary>
		/// <param name="graphics">The display on which the annotation is being drawn.</param>
        protected virtual void DrawHandles(Graphics graphics)
		{
			// Handle centres are computed with the current transform before it is reset, since
			// they must already be in device coordinates.
			System.Drawing.Point[] handleCentres=this.HandleCentres(graphics.Transform);
			GraphicsState gs=graphics.Save();									//	graphics.Transform will be reset (to identity?) during handle drawing
			// Handles are drawn in device pixels so their size does not change with zoom.
			graphics.ResetTransform();
			SolidBrush br=new SolidBrush(Color.Black);
			for (int i=0; i<handleCentres.Length; i++)
			{
				System.Drawing.Point centre=handleCentres[i];
				Rectangle fillRect=this.HandleRectangleAt(centre);
				graphics.FillRectangle(br, fillRect);						//fill with black
				Rectangle handleRect=this.HandleRectangleAt(centre);
				ControlPaint.DrawGrabHandle(graphics, handleRect, false, true); //outline with black
			}
			// Restore puts back the caller's transform; skipping it would leave later drawing
			// untransformed.
			graphics.Restore(gs);
			br.Dispose();
		}

		/// <summary>
		/// Returns a hitzone rectangle relative to the point passed.
		/// </summary>
		/// <param name="centre">A handle point that on an annotation.</param>
		/// <returns>A rectangle in device co-ordinates.</returns>
		protected virtual Rectangle HandleRectangleAt(System.Drawing.Point centre)
		{
			Rectangle rect=new Rectangle(centre.X-HandleSize/2, centre.Y-HandleSize/2, 
				HandleSize, HandleSize);
			return rect;
		}

		protected void CloneMembers(AnnotationSelectableBase newAnn)
		{
			// Only the flags are copied, so a clone inherits selection and permissions but never
			// the edit context.
			newAnn.m_bitfield = this.m_bitfield;
		}

		/// <summary>
		/// The display during editing.
		/// </summary>
		protected Display EditContextDisplay
		{
			// These EditContext accessors are only valid between BeginEdit and EndEdit; outside
			// that m_editContext is null.
			get { return m_editContext.m_display; }
		}

		/// <summary>
		/// true if still in new annotation mode; i.e. the user is experimenting with shape while the mouse button is down.
		/// </summary>
		protected bool EditContextNewAnnotation
		{
			get { return m_editContext.m_newAnnotation;}
		}

		/// <summary>
		/// Returns the handle that the user has hit.
		/// </summary>
		protected short EditContextDragHandle
		{
			get { return m_editContext.m_dragHandle; }
			set { m_editContext.m_dragHandle = value; }
		}

		/// <summary>
		/// The offset from the mouse to the top-left of the annotation.
		/// </summary>
		protected PointF EditContextOffsetPoint
		{
			get { return m_editContext.m_offsetPoint; }
			set { m_editContext.m_offsetPoint = value; }
		}

		/// <summary>
		/// The last reported mouse position (used to prevent mouse move events from the display
		/// after focus is lost).
		/// </summary>
		protected PointF EditContextLastPoint
		{
			get { return m_editContext.m_lastPoint; }
			set { m_editContext.m_lastPoint = value; }
		}

		/// <summary>
		/// The text box edit cursor
		/// </summary>
		protected TextBox EditContextTextBox
		{
			get
			{
				return m_editContext.m_textBox;
			}
		}

		/// <summary>
		/// Determines whether or not the current edit can occur.
		/// </summary>
		/// <param name="display">The display on which the annotation exists.</param>
		/// <param name="args">Arguments associated with the Display's MouseImage event.</param>
		/// <param name="newAnnotation">true if the annotation is new; new annotations must be allowed</param>
		/// <returns>True if the edit can occur.</returns>
		protected bool EditPermitted(Display display, MouseImageEventArgs args, bool newAnnotation)
		{
			// New annotations skip the permission check; existing ones need resize rights on a
			// handle and move rights elsewhere.
			if (newAnnotation) return true;
			PointF imageLocation = args.ImageLocation;
			short handle = HandleContainingPoint(imageLocation, display.Transform);
			return handle >= 0 ? ToolCanResize : ToolCanMove;
		}

		/// <summary>
		/// Set the display's mouse cursor.
		/// </summary>
		/// <param name="newCursor"></param>
		protected void EditSetDisplayCursor(Cursor newCursor)
		{
			m_editContext.SetDisplayCursor(newCursor);
		}

		/// <summary>
		/// Set the display's mouse cursor.
		/// </summary>
		/// <param name="cursorID">System.Windows.Forms.Cursors.ID value</param>
		protected void EditSetDisplayCursor(uint cursorID)
		{
			m_editContext.SetDisplayCursor(cursorID);
		}

		/// <summary>
		/// Private helpers for returning and setting the bit fields in m_bitfield
		/// </summary>
		/// <param name="bit">The required bit</param>
		/// <returns>The value of the specified flag</returns>
		private bool GetBitField(BitFields bit)
		{
			return (m_bitfield & (byte)bit)!=0;
		}

		
		/// <summary>
		/// Sets a flag.
		/// </summary>
		/// <param name="bit">Flag</param>
		/// <param name="value">Flag value</param>
		private void SetBitField(BitFields bit, bool value)
		{
			// Clearing first makes the set idempotent whatever the previous state of the bit.
			m_bitfield &= (byte)~bit;									//	clear the flag
			if (value) m_bitfield |= (byte)bit;							//	set the flag
		}

		#region Eventhandlers

		public virtual void OnInvalidated()
		{
			InvalidatedEventHandler handler = Invalidated;
			// The handler is copied to a local so an unsubscribe on another thread cannot null it
			// between test and call.
			if (handler != null) handler(this, EventArgs.Empty);
		}		

		/// <summary>
		/// Invalidates the display if the annotation is currently visible on it.
		/// It should be called after any property changes that visually modify the annotation.
		/// </summary>
		/// <param name="control"></param>
		/// <param name="matrix"></param>
		public virtual void Invalidate(Control control, Matrix matrix)
		{
			Rectangle rect=BoundingRectangleDevice(matrix);
			if (this.Selected)
			{
				// When selected, handles stick out half a handle beyond the bounds; with
				// HandleSize 7 that is 3 pixels, plus 1 for rounding.
				rect.Inflate(HandleSize/2+1, HandleSize/2+1);
			}
			control.Invalidate(rect);
		}		

		/// <summary>
		/// Whether or not the annotation is selected.
		/// </summary>
		public virtual bool Selected 
		{
			get { return GetBitField(BitFields.Selected); }
			set
			{
				// Unchanged values raise no event, avoiding needless repaints.
				if (GetBitField(BitFields.Selected) != value)				//	this is a property set that changes the value
				{
					// On deselect the repaint request is raised while still selected, so the area
					// including the handles is redrawn.
					if (value==false)	OnInvalidated();					//	we're about to deselect. 
					SetBitField(BitFields.Selected, false);					//	we should do this bit AFTER invalidated because the BoundingRectangle depends on the selected annotation
					// On select the bit is set before invalidating so the enlarged area with
					// handles is repainted.
					if (value==true)
					{
						SetBitField(BitFields.Selected, value);
						OnInvalidated();
					}
				}
			}
		}

		/// <summary>
		/// Whether or not the user can select this annotation.
		/// </summary>
		public virtual bool ToolCanSelect 
		{
			get { return GetBitField(BitFields.ToolCanSelect); }
			set { SetBitField(BitFields.ToolCanSelect, value);}
		}

		/// <summary>
		/// Whether or not the user can clone this annotation.
		/// </summary>
		public virtual bool ToolCanClone
		{
			get { return GetBitField(BitFields.ToolCanClone); }
			set { SetBitField(BitFields.ToolCanClone, value);}
		}

		/// <summary>
		/// Whether or not the user can delete this annotation.
		/// </summary>
		public virtual bool ToolCanDelete
		{
			get { return GetBitField(BitFields.ToolCanDelete); }
			set { SetBitField(BitFields.ToolCanDelete, value);}
		}

		/// <summary>
		/// Whether or not the user can resize this annotation.
		/// </summary>
		public virtual bool ToolCanResize
		{
			get { return GetBitField(BitFields.ToolCanResize); }
			set { SetBitField(BitFields.ToolCanResize, value);}
		}

		/// <summary>
		/// Whether or not the user can move this annotation.
		/// </summary>
		public virtual bool ToolCanMove
		{
			get { return GetBitField(BitFields.ToolCanMove); }
			set { SetBitField(BitFields.ToolCanMove, value);}
		}

		/// <summary>
		/// Whether or not the annotation should preserve the centre of the rectangle when resized.
		/// </summary>
		public virtual bool ResizePreservesCentre
		{
			get { return GetBitField(BitFields.ResizePreservesCentre); }
			set { SetBitField(BitFields.ResizePreservesCentre, value);}
		}

		/// <summary>
		/// Determine if the specified annotation contains the given point.
		/// </summary>
		/// <param name="point">The point to test.</param>
		/// <returns>True if the point is contained within the annotation.</returns>
		public virtual bool HitByPoint(PointF point, Matrix matrix)
		{
			RectangleF touchRect=new RectangleF(point.X, point.Y, 1, 1);
			if (Selected)
			{
				// A selected annotation also counts as hit on its handles, which extend past the
				// shape by half a handle.
				RectangleF handleTouchRect=new RectangleF(point.X-HandleSize/2f, 
					point.Y-HandleSize/2f, HandleSize, HandleSize);
				return (HitByRectangle(handleTouchRect, matrix) && HitByRectangle(touchRect, matrix)) || 
					HandleContainingPoint(point, matrix)>=0;
			}
			else
			{
				return HitByRectangle(touchRect, matrix);
			}
		}

		/// <summary>
		/// Begin editing an annotation by dragging the mouse.
		/// </summary>
		/// <param name="display">The display on which the annotation exists.</param>
		/// <param name="args">Arguments associated with the Display's MouseImage event.</param>
		/// <param name="completionEventHandler"></param>
		/// <param name="newAnnotation"></param>
		/// <returns></returns>
		public virtual bool BeginEdit(Display display, MouseImageEventArgs args, EventHandler completionEventHandler, bool newAnnotation)
		{
			if (!newAnnotation)
			{
				PointF imageLocation = args.ImageLocation;
				short handle = HandleContainingPoint(imageLocation, display.Transform);
				// Refuses the edit when the hit part is not allowed: a handle needs resize rights,
				// the body needs move rights.
				if ((handle >= 0 && !ToolCanResize) || (handle < 0 && !ToolCanMove))
				{
					return false;
				}
			}
			// The context must exist before the mouse events are hooked, since the handlers read
			// it.
			m_editContext = new AnnotationEditContext(this, display, completionEventHandler, newAnnotation);	
			m_editContext.m_display.MouseDownImage += new MouseDownImageEventHandler(HandleMouseDownImage);
			m_editContext.m_display.MouseMoveImage += new MouseMoveImageEventHandler(HandleMouseMoveImage);
			m_editContext.m_display.MouseUpImage += new MouseUpImageEventHandler(HandleMouseUpImage);
			return true;
		}

		/// <summary>
		/// Called when the user presses the mouse button down.
		/// </summary>
		/// <param name="display">The display on which the annotation exists.</param>
		/// <param name="args">Arguments associated with the Display's MouseImage event.</param>
		public virtual void HandleMouseDownImage(Display display, MouseImageEventArgs args)
		{
			PointF imageLocation = args.ImageLocation;
			short handle = HandleContainingPoint(imageLocation, display.Transform);
			m_editContext.m_dragHandle = handle;
		}

		/// <summary>
		/// Called when the mouse moves during editing.
		/// </summary>
		/// <param name="display">The display on which the annotation exists.</param>
		/// <param name="args">Arguments associated with the Display's MouseImage event.</param>
		public virtual void HandleMouseMoveImage(Display display, MouseImageEventArgs args)
		{
		}

		/// <summary>
		/// Called when the user releases the mouse button; ends the new annotation or editing operation.
		/// </summary>
		/// <param name="display">The display on which the annotation exists.</param>
		/// <param name="args">Arguments associated with the Display's MouseImage event.</param>
		public virtual void HandleMouseUpImage(Display display, MouseImageEventArgs args)
		{
			// The release position is applied as a final move so the shape ends exactly where the
			// button was let go.
			HandleMouseMoveImage(display, args);
			EndEdit();
		}

		#endregion
	}
}
