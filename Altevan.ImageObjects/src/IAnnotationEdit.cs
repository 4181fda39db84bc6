using System.Drawing;
using System.Drawing.Drawing2D;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// An annotation that can be selected, hit-tested, copied and moved.
	/// </summary>
	public interface IAnnotationEdit : IAnnotation
	{
		bool Selected { get; set; }
		bool ToolCanSelect { get; set; }
		bool HitByPoint(PointF point, Matrix matrix);
		bool HitByRectangle(RectangleF rectangle, Matrix matrix);
		IAnnotationEdit Clone();
		void MoveBy(SizeF delta, Matrix matrix);
	}
}
