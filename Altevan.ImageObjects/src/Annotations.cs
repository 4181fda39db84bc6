using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// An ordered collection of Annotation objects. Fires an invalidate event when 
	/// the annotations change and other annotations need to be redrawn. Each annotation
	/// also fires an invalidate event when it needs to be redrawn.
	/// </summary>
	public class Annotations : AnnotationSelectableBase, IList<IAnnotation>
    {
        /// <summary>
        /// An ordered list; order sets the drawing order within each pass, and the collection
        /// subscribes to the Invalidated event of every item it holds.
        /// </summary>
        private readonly List<IAnnotation> m_list = new List<IAnnotation>();

        /// <summary>
        /// Constructor
        /// </summary>
        public Annotations()
        {
        }

        /// <summary>
        /// Event called when the set of annotations change
        /// </summary>
        public event InvalidatedEventHandler ItemInvalidated;

        /// <summary>
        /// Raise the Item Invalidated event
        /// </summary>
        protected void RaiseItemInvalidated(IAnnotation annotation, EventArgs args)
        {
            InvalidatedEventHandler handler = this.ItemInvalidated;
            if (handler != null)
            {
                handler(annotation, args);
            }
        }

		#region Private read only query routines

        /// <summary>
        /// Return true if the annotation is selected - a query method
        /// </summary>
        /// <param name="ann">Annotation</param>
        /// <returns>True if annotation is edit and is selected</returns>
        private static bool IsSelected(IAnnotation ann)
        {
            IAnnotationEdit a = ann as IAnnotationEdit;
            if ((a != null) && (a.Selected))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Return true if the annotation is not selected - a query method
        /// </summary>
        /// <param name="ann">Annotation</param>
        /// <returns>True if annotation is not edit or is not selected</returns>
        private static bool IsNotSelected(IAnnotation ann)
        {
            IAnnotationEdit a = ann as IAnnotationEdit;
            if ((a == null) || !a.Selected)
            {
                return true;
            }

            return false;
        }

		#endregion

		#region Constructor and Copy methods used internally

        /// <summary>
		/// Constructor used by clone method
		/// </summary>
		/// <param name="list"></param>
        internal Annotations(List<IAnnotation> list)
        {
            // Do a shallow copy - the annotations are not cloned
            this.m_list = new List<IAnnotation>(list);
        }

		#endregion

		#region IList Interface

		/// <summary>
		/// Return the number of Annotation objects
		/// </summary>
		public virtual int Count
		{
			get
			{
				return m_list.Count;
			}
		}

		/// <summary>
		/// Indexed property returns annotation in the list
		/// </summary>
		public virtual IAnnotation this[int index]
		{
			get
			{
                return m_list[index];
            }

			set
			{
				if (value == null)
				{
                    // Null is refused because the handler is attached to the new value and
                    // OnInvalidated is called on it.
                    throw new ArgumentException();
                }

				// Invalidate the old annotation
				IAnnotation oldAnnotation = this.m_list[index];
				// The old annotation is invalidated while it is still subscribed, so its removal
				// is reported through ItemInvalidated.
				oldAnnotation.OnInvalidated();

				// Remove the old annotation
				oldAnnotation.Invalidated -= HandleInvalidated;
				
				// Add the new annotation
				this.m_list[index] = value;
				// The new annotation is subscribed before it is invalidated, so its first redraw
				// request reaches ItemInvalidated.
				value.Invalidated += HandleInvalidated;

				// Invalidate the new annotation
				value.OnInvalidated();
			}
		}

		/// <summary>
		/// Add to the end of the list.
		/// </summary>
		/// <param name="item"></param>
		public virtual void Add(IAnnotation item)
		{
            // Check not null, someone may be confusing these annotations with GUI trees
            if (item == null)
            {
                // A null item is refused here. Insert has no such check, so a null there fails
                // only when the handler is attached, after it has already gone into the list.
                throw new ArgumentException();
            }
            
            // Add the object
			this.m_list.Add(item);

			// Add the handler
			item.Invalidated += HandleInvalidated;

			// Tell the caller to redraw
			item.OnInvalidated();
		}

		/// <summary>
		/// Add all array items to the end of the list
		/// 
		/// </summary>
		/// <param name="collection">Array to add</param>
		public void AddRange(IEnumerable<IAnnotation> collection)
		{
			foreach (IAnnotation item in collection)
			{
			    // Items are added one at a time, so each one is subscribed and invalidated. An
			    // exception part way through leaves the items before it in the list.
			    Add(item);
			}
		}

		/// <summary>
		/// Clear all Annotations from the collection
		/// </summary>
        public virtual void Clear()
        {
            // Invalidate all annotations in the list
            InvalidatedEventHandler handler = ItemInvalidated;
            if (handler != null)
            {
                // A null annotation is passed to listeners as a request to redraw the whole
                // collection rather than one item.
                handler(null, EventArgs.Empty);
            }

            // Remove all handlers
            foreach (IAnnotation item in m_list)
            {
                // Handlers are detached before the list is emptied so that cleared annotations no
                // longer send events to this collection.
                item.Invalidated -= HandleInvalidated;
            }

			// Clear the list
			m_list.Clear();
		}

		/// <summary>
		/// Do we contain the item
		/// </summary>
		/// <param name="item"></param>
		/// <returns>True if contains the item</returns>
		public virtual bool Contains(IAnnotation item)
		{
			return m_list.Contains(item);
		}

        /// <summary>
        /// Copy the collection to an array
        /// </summary>
        /// <param name="a"></param>
        /// <param name="arrayIndex"></param>
        public virtual void CopyTo(IAnnotation[] a, int arrayIndex)
        {
            m_list.CopyTo(a, arrayIndex);
        }

        /// <summary>
		/// Call routine for each item in list
		/// </summary>
		/// <param name="action">Routine to call</param>
        public void ForEach(Action<IAnnotation> action)
		{
			m_list.ForEach(action);
		}

        /// <summary>
        /// Get an enumerator
        /// </summary>
        /// <returns>Enumerator</returns>
		public virtual IEnumerator<IAnnotation> GetEnumerator()
		{
			return ((IList<IAnnotation>)m_list).GetEnumerator();
		}

		/// <summary>
		/// Implements IEnumerable.GetEnumerator
		/// </summary>
		public virtual IEnumerator IEnumerable_GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Non generic enumerator
		/// </summary>
		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.IEnumerable_GetEnumerator();
		}

		/// <summary>
		/// Return the index of the annotation
		/// </summary>
		/// <param name="item">Annotation to search for</param>
		/// <returns>Index</returns>
        public virtual int IndexOf(IAnnotation item)
        {
        	return m_list.IndexOf(item);
        }

		/// <summary>
        /// Insert an Annotation before or after the index
		/// </summary>
        /// <param name="index">Index to insert at</param>
        /// <param name="item">Annotation to insert</param>
        public virtual void Insert(int index, IAnnotation item)
        {
            m_list.Insert(index, item);
        	item.Invalidated += HandleInvalidated;
        	// The item is subscribed before it is invalidated so that its redraw is passed on.
        	item.OnInvalidated();        	
        }
        
        /// <summary>
        /// Return true if the list is read only
        /// </summary>
        public virtual bool IsReadOnly
        {
            get
            {
            	return false;
            }
        }

		/// <summary>
		/// Remove an Annotation from the list
		/// </summary>
		/// <param name="item">Annotation to remove</param>
		/// <returns>True if annotation was removed</returns>
        public virtual bool Remove(IAnnotation item)
        {
			if (m_list.Remove(item))
			{
				// The item is invalidated before it is unsubscribed so that listeners still hear
				// that its old area needs repainting.
				item.OnInvalidated();
				item.Invalidated -= HandleInvalidated;
				return true;
			}
			else
			{
				return false;
			}
        }

        /// <summary>
        /// Remove an item at a given index
        /// </summary>
        /// <param name="index">Index</param>
        public virtual void RemoveAt(int index)
        {
            IAnnotation item = this.m_list[index];
			m_list.RemoveAt(index);
            item.OnInvalidated();
        	item.Invalidated -= HandleInvalidated;
        }

        /// <summary>
        /// Remove all annotations that match the given predicate
        /// </summary>
        /// <param name="match"></param>
        public int RemoveAll(Predicate<IAnnotation> match)
        {
            // Invalidate all annotations in the list
            InvalidatedEventHandler handler = ItemInvalidated;
            if (handler != null)
            {
                // As with Clear, a null source tells listeners to redraw everything.
                handler(null, EventArgs.Empty);
            }

        	// Remove the handler from all annotations that match
        	foreach (IAnnotation item in m_list)
        	{
				// The predicate is called once here and again inside List.RemoveAll, so it must
				// give the same answer both times or handlers and membership fall out of step.
				if (match(item))
				{
					item.Invalidated -= HandleInvalidated;
				}
			}
        	
        	// Remove all annotations that match
        	return m_list.RemoveAll(match);
        }

	    /// <summary>
	    /// Return a list of all the selected items
	    /// </summary>
	    public List<IAnnotation> SelectedItems
	    {
            get
            {
                // Items that do not implement IAnnotationEdit can never be selected, so they
                // always fall in NotSelectedItems.
                return this.m_list.FindAll(IsSelected);
            }
	    }

		/// <summary>
		/// Return a list of all the non selected items
		/// </summary>
		public List<IAnnotation> NotSelectedItems
		{
            get
            {
                return this.m_list.FindAll(IsNotSelected);
            }
		}
		#endregion

		#region Specialist methods called if this is used as a CollectionBase.
        // used instead of Annotations.IList to invalidate when items added, removed ... etc.

        /// <summary>
        /// Handle an Item added to the collection before it is added.
        /// </summary>
        /// <param name="anno"></param>
        public void ItemAdded(IAnnotation anno)
        {
            // For use when a collection adds items itself; it subscribes and invalidates like Add
            // but does not touch the list.
            anno.Invalidated += HandleInvalidated;
            anno.OnInvalidated();
        }

        /// <summary>
        /// Handle an Item added to the collection just after the it is removed.
        /// </summary>
        /// <param name="anno"></param>
        public void ItemRemoved(IAnnotation anno)
        {
            // The item is invalidated before it is unsubscribed so that the removal still produces
            // a redraw.
            anno.OnInvalidated();
            anno.Invalidated -= HandleInvalidated;
        }

		#endregion
		#region Implementation of IAnnotation interface
        
        /// <summary>
		/// Handle invalidation of one of the child Annotations - calls its superior
		/// </summary>
		/// <param name="annotation">Annotation</param>
		/// <param name="args">Arguments</param>
        protected void HandleInvalidated(IAnnotation annotation, EventArgs args)
        {
            InvalidatedEventHandler handler = this.ItemInvalidated;
            if (handler != null)
            {
                handler(annotation, args);
            }
        }

        /// <summary>
        /// Draw method
        /// </summary>
        /// <param name="graphics">Graphics context</param>
        public override void Draw(Graphics graphics)
        {
            // Deliberate repetition of code, in case virtual function calls are slow

            foreach (IAnnotation annotation in this.m_list)
		    {
                // Two passes draw unselected items first and selected items second, so selected
                // items always appear on top.
                IAnnotationEdit editAnnotation = annotation as IAnnotationEdit;

                // Draw anootation
                if ((editAnnotation == null) || !editAnnotation.Selected)
                {
                    annotation.Draw(graphics);
                }
            }

            foreach (IAnnotation annotation in this.m_list)
            {
                IAnnotationEdit editAnnotation = annotation as IAnnotationEdit;

                // Draw anootation
                if (editAnnotation != null && editAnnotation.Selected)
                {
                    annotation.Draw(graphics);
                }
            }
        }

        /// <summary>
        /// Catch all other Annotation types
        /// </summary>
        /// <param name="matrix">Transform matrix</param>
        /// <returns>Rectangle</returns>
        public override Rectangle BoundingRectangleDevice(Matrix matrix)
        {
            float top = 0;
            float left = 0;
            float right = 0;
            float bottom = 0;
            bool first = true;
            // An empty collection gives an all-zero rectangle at the origin.
            foreach (IAnnotation annotation in m_list)
            {
                RectangleF rect = annotation.BoundingRectangleDevice(matrix);

                if (first)
                {
                    left = rect.Left;
                    right = rect.Right;
                    top = rect.Top;
                    bottom = rect.Bottom;
                    first = false;
                }
                else
                {
                    left = Math.Min(left, rect.Left);
                    right = Math.Max(right, rect.Right);
                    top = Math.Min(top, rect.Top);
                    bottom = Math.Max(bottom, rect.Bottom);
                }
            }

            // Edges are truncated to int, so fractional bounds can lose up to a pixel on the right
            // and bottom.
            Rectangle rectR = new Rectangle((int)left, (int)top, (int)(right - left), (int)(bottom - top));

            // Passed to the base overload, which works from this union of the child rectangles.
            return BoundingRectangleDevice(rectR, matrix);
        }

		/// <summary>
		/// Hit test by rectangle
		/// </summary>
		/// <param name="rect">Rectangle</param>
		/// <param name="matrix">Transform matrix</param>
		/// <returns>True is some portion of the annotation is inside the rectangle</returns>
		public override bool HitByRectangle(RectangleF rect, Matrix matrix)
		{
			foreach (IAnnotation annotation in this.m_list)
			{
				// Test for edit annotation
				IAnnotationEdit editAnnotation = annotation as IAnnotationEdit;
				// Only editable children take part, so plain annotations in the group can never be
				// hit.
				if ((editAnnotation != null) && editAnnotation.HitByRectangle(rect, matrix))
				{
					return true;
				}
            }

            return false;
		}

		/// <summary>
		/// Clone this annotation group
		/// </summary>
		/// <returns>New IAnnotationEdit</returns>
		public override IAnnotationEdit Clone()
		{
            Annotations result = new Annotations();
			foreach (IAnnotation p in this.m_list)
			{
				IAnnotationEdit editAnnotation = p as IAnnotationEdit;

				if (editAnnotation != null)
				{
					// Editable children are cloned; Add subscribes the copy to each item.
					result.Add(editAnnotation.Clone());
				}
				else
				{
					// Plain annotations cannot be cloned, so the copy shares them.
					result.Add(p);
				}
			}

			return result;
        }

		/// <summary>
		/// Begin editing
		/// </summary>
		/// <param name="display">Display object</param>
		/// <param name="args">Mouse event args</param>
		/// <param name="completionEventHandler">Handler to call on completion</param>
		/// <param name="newAnnotation">Is it a new annotation</param>
		/// <returns>True is edit in progress</returns>
		public override bool BeginEdit(Display display, MouseImageEventArgs args, EventHandler completionEventHandler, bool newAnnotation)
		{
			// If the base refuses to start an edit, no starting point is recorded.
			if (!base.BeginEdit(display, args, completionEventHandler, newAnnotation))
			{
				return false;
			}

			// Remember stating point
			m_editContext.m_lastPoint = new System.Drawing.Point((int)args.ImageX, (int)args.ImageY);

			return true;
		}

		/// <summary>
		/// Move all the annotations as the mouse moves
		/// </summary>
		/// <param name="display">Display object</param>
		/// <param name="args">Event arguments</param>
		public override void HandleMouseMoveImage(Display display, MouseImageEventArgs args)
		{
			// current image position
			PointF newPoint = args.ImageLocation;
			
			// how far did we move?
        	SizeF move = new SizeF(newPoint.X - m_editContext.m_lastPoint.X, newPoint.Y - m_editContext.m_lastPoint.Y);
        	
        	// move the annotation
        	MoveBy(move, display.Transform);
        	
        	// remember where the children now are, so the fraction MoveBy rounds off carries on to
        	// the next mouse move
        	m_editContext.m_lastPoint += Size.Round(move);
		}

		/// <summary>
		/// Return the cursor for this point
		/// </summary>
		/// <param name="imagePoint">Point in image coordinates</param>
		/// <param name="matrix">Transform matrix</param>
		/// <returns>Move cursor</returns>
		public override Cursor CursorForEdit(PointF imagePoint, Matrix matrix)
		{
			// Always display move cursor anywhere in this Annotation
			return Cursors.Hand;
		}

		/// <summary>
		/// Move editing positions by given amount
		/// </summary>
		/// <param name="delta">Translation delta, in world coordinate frame</param>
        /// <param name="matrix">Device transform</param>
		/// <remarks>World frame is distance from world origin to screen origin. Move an Annotation by
		/// moving the mouse - the delta x is equal to W1 - Sx, where Sx is the screen location.
		/// World frame is not real world coordinates - these are defined in the image transform.
		/// </remarks>
        public override void MoveBy(SizeF delta, Matrix matrix)
        {
            OnInvalidated();
			
			// The delta is rounded once, so every child moves by the same whole number of units;
			// HandleMouseMoveImage keeps the fraction for the next mouse move.
			Size rounded = Size.Round(delta);
            foreach (IAnnotation item in this.m_list)
            {
                IAnnotationEdit edit = item as IAnnotationEdit;

                if (edit != null)
                {
                    edit.MoveBy(rounded, matrix);
                }
            }
            
            OnInvalidated();
        }

        /// <summary>
        /// Implementation of Handles method
        /// </summary>
        /// <param name="matrix">Transform matrix</param>
        /// <returns>Array of points, i.e. the centre of each hanlde </returns>
        protected override System.Drawing.Point[] HandleCentres(Matrix matrix)
        {
            // We have no handles
            return new System.Drawing.Point[0];
        }

        /// <summary>
        /// Move a handle to a new position - not relevant as this group has no handles
        /// </summary>
        /// <param name="handle">Handle number</param>
        /// <param name="newPosition">New handle position in world coordinates</param>
        /// <param name="preserveCentre">Preserve the relation of the centre of this AnnotationRectangle to the circle centre</param>
        protected override void PositionHandle(short handle, PointF newPosition, bool preserveCentre)
        {

		}

#endregion
    }
}
