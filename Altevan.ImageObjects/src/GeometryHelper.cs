using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// Rectangle and point helpers for mapping annotations to the device.
	/// </summary>
	public static class GeometryHelper
	{
		/// <summary>
		/// Smallest whole-pixel rectangle holding the transformed corners of the rectangle.
		/// </summary>
		public static Rectangle TransformRectangle(Rectangle rectangle, Matrix matrix)
		{
			PointF[] corners = { new PointF(rectangle.Left, rectangle.Top), new PointF(rectangle.Right, rectangle.Top),
				new PointF(rectangle.Left, rectangle.Bottom), new PointF(rectangle.Right, rectangle.Bottom) };
			matrix.TransformPoints(corners);
			float left = corners[0].X, right = left, top = corners[0].Y, bottom = top;
			foreach (PointF p in corners)
			{
				left = Math.Min(left, p.X); right = Math.Max(right, p.X);
				top = Math.Min(top, p.Y); bottom = Math.Max(bottom, p.Y);
			}
			return Rectangle.FromLTRB((int)Math.Floor(left), (int)Math.Floor(top), (int)Math.Ceiling(right), (int)Math.Ceiling(bottom));
		}

		/// <summary>
		/// The same rectangle with non-negative width and height.
		/// </summary>
		public static Rectangle getPositiveRectangle(this Rectangle rectangle)
		{
			return Rectangle.FromLTRB(Math.Min(rectangle.Left, rectangle.Right), Math.Min(rectangle.Top, rectangle.Bottom),
				Math.Max(rectangle.Left, rectangle.Right), Math.Max(rectangle.Top, rectangle.Bottom));
		}

		public static System.Drawing.Point TransformPoint(this Matrix matrix, System.Drawing.Point point)
		{
			System.Drawing.Point[] points = { point };
			matrix.TransformPoints(points);
			return points[0];
		}
	}
}
