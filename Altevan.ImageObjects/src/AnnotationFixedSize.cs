using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// Wraps another annotation so that it is drawn at a fixed device size: only its anchor point
	/// follows the image transform, while the inner drawing is done in device units.
	/// </summary>
	public class AnnotationFixedSize : IAnnotation
	{
		// Inner Annotation
		private IAnnotation m_annotation;

		// Display Offset
		private System.Drawing.Point m_imageLocation;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="containedAnnotation">Annotation inside this annotation</param>
		/// <param name="imageLocation">Location in image to display graphic</param>
		public AnnotationFixedSize(IAnnotation containedAnnotation, System.Drawing.Point imageLocation)
		{
			this.m_annotation = containedAnnotation;
			this.m_imageLocation = imageLocation;
			// Forwards the inner annotation's invalidations as this wrapper's own, so listeners
			// see the wrapper as the source.
			containedAnnotation.Invalidated += new InvalidatedEventHandler(HandleInvalidated);
		}

	    /// <summary>
		/// Location in the image coordinates
		/// </summary>
		public System.Drawing.Point ImageLocation
		{
			get
			{
				return m_imageLocation;
			}

			// Invalidates before and after the change so both the old and the new screen areas get
			// repainted.
			set
			{
				// Invalidate the current location
				this.OnInvalidated();

				// Update the current location
				this.m_imageLocation = value;

				// Invalidate the new location
				this.OnInvalidated();
			}
		}

		/// <summary>
		/// Draw annotation on the screen
		/// </summary>
		/// <param name="graphics">Graphics context</param>
		public virtual void Draw(Graphics graphics)
		{
			// A copy is taken because the transform is reset below and must be restored
			// afterwards.
			Matrix saveTransform = graphics.Transform.Clone();

			// First work out where the centre of the marker is
			System.Drawing.Point markerAreaTL = saveTransform.TransformPoint(this.m_imageLocation);

			// Reset and apply the translation to the centre of the marker
			graphics.ResetTransform();
			// Only a translation is applied, so the inner annotation ignores zoom and rotation.
			// For example, with a zoom of 2 an anchor at image (10, 5) lands at device (20, 10)
			// and the marker is drawn there at its normal size.
			graphics.TranslateTransform(markerAreaTL.X, markerAreaTL.Y);

			// Now Draw the annotation
			m_annotation.Draw(graphics);

			// Restore the transform to what it was
			graphics.Transform = saveTransform;
		}

     	/// <summary>
        /// Event invoked when the graphic needs redrawing
        /// </summary>
        public virtual event InvalidatedEventHandler Invalidated;

        /// <summary>
        /// Raise the Invalidated event
        /// </summary>
        /// <param name="annotation">Annotation to report</param>
        /// <param name="args">Event arguments</param>
        protected virtual void RaiseInvalidated(IAnnotation annotation, EventArgs args)
        {
            // The delegate is copied to a local so a handler removed on another thread between the
            // check and the call cannot leave it null.
            InvalidatedEventHandler handler = this.Invalidated;
            if (handler != null)
            {
                handler(annotation, args);
            }
        }

        /// <summary>
        /// Raise Invalidated event
        /// </summary>
        public virtual void OnInvalidated()
        {
            RaiseInvalidated(this, EventArgs.Empty);
        }

        /// <summary>
        /// Invalidate a rectangle on the control
        /// </summary>
        /// <param name="control">Control</param>
        /// <param name="matrix">Co-ordinate transform</param>
        public virtual void Invalidate(Control control, Matrix matrix)
        {
            Rectangle rectangle = BoundingRectangleDevice(matrix);
            control.Invalidate(rectangle);
        }

        /// <summary>
        /// Return a bounding rectangle in device coordinates, given a transformation matrix
        /// </summary>
        /// <param name="matrix">Transform matrix</param>
        /// <returns>Device rectangle</returns>
		public virtual Rectangle BoundingRectangleDevice(Matrix matrix)
		{
			Rectangle result;

            using (Matrix identityMatrix = new Matrix())
            {
                // The inner bounds are measured with an identity matrix because Draw also renders
                // the inner annotation without scaling; the result is an offset from the anchor.
                result = m_annotation.BoundingRectangleDevice(identityMatrix);
            }

			// Work out where the centre of the extra graphic code goes
			System.Drawing.Point markerAreaTL = matrix.TransformPoint(this.m_imageLocation);
			// Only the position is shifted, never the size. For example, inner bounds (-4, -4, 8,
			// 8) around a device anchor of (20, 10) give (16, 6, 8, 8).
			result.X = markerAreaTL.X + result.X;
			result.Y = markerAreaTL.Y + result.Y;

			return result;
		}

		/// <summary>
		/// Handle any invalidation from the contained annotation
		/// </summary>
		/// <param name="annotation">Annotation that generated the invalidation</param>
		/// <param name="args">No extra arguments</param>
        protected void HandleInvalidated(IAnnotation annotation, EventArgs args)
		{
		   	this.OnInvalidated();
		}
    }
}
