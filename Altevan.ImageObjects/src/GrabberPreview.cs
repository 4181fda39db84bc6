using System;
using System.Drawing;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// Draws a grabbed frame for preview, mapping its values through a colour map.
	/// </summary>
	internal static class GrabberPreview
	{
		/// <summary>
		/// Pixels are [Y,X]; rangeMinimum gives the first colour of the map and rangeMaximum the
		/// last, values outside are clamped. The frame is drawn unscaled at the origin.
		/// </summary>
		public static void Draw(Array pixels, Graphics graphics, double rangeMinimum, double rangeMaximum, Color[] colourMap)
		{
			int h = pixels.GetLength(0), w = pixels.GetLength(1), last = colourMap.Length - 1;
			int[] argb = new int[w * h];
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
				{
					double v = (Convert.ToDouble(pixels.GetValue(y, x)) - rangeMinimum) / (rangeMaximum - rangeMinimum);
					argb[y * w + x] = colourMap[Math.Max(0, Math.Min(last, (int)Math.Round(v * last)))].ToArgb();
				}
			Display.DrawArgb(graphics, argb, w, h);
		}
	}
}
