using System.Collections.Generic;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// An ordered list of points, such as a polygon outline or a set of control points.
	/// </summary>
	public class Points : List<Point>
	{
		/// <summary>
		/// Replaces this list with the source curve smoothed by weight w: each point moves the
		/// fraction w towards the mean of its two neighbours. The ends stay, and w = 0 copies.
		/// </summary>
		public void FilterCurve(Points source, float w)
		{
			Point[] from = source.ToArray();
			Clear();
			for (int i = 0; i < from.Length; i++)
			{
				Point p = from[i];
				if (i == 0 || i == from.Length - 1)
				{
					Add(new Point(p.x, p.y, p.z, p.t, p.b));
					continue;
				}
				Point before = from[i - 1], after = from[i + 1];
				Add(new Point(p.x + w * ((before.x + after.x) / 2 - p.x), p.y + w * ((before.y + after.y) / 2 - p.y), p.z, p.t, p.b));
			}
		}
	}
}
