using System.Drawing.Drawing2D;
using System.Drawing;
using System.Windows.Forms;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// Represents the base object of any annotation item.
	/// </summary>
	public interface IAnnotation
	{
		void Draw(Graphics graphics);
		event InvalidatedEventHandler Invalidated;
		void OnInvalidated();
		/// <summary>
		/// The matrix maps item coordinates to the control's device coordinates for repainting.
		/// </summary>
		void Invalidate(System.Windows.Forms.Control control, Matrix matrix);
		/// <summary>
		/// Returns bounds in device pixels after applying the given transform matrix.
		/// </summary>
		Rectangle BoundingRectangleDevice(Matrix matrix);
	}
}
