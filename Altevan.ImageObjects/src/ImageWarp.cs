using System;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// Polynomial warping of an image from control points.
	/// </summary>
	public partial class Image
	{
		/// <summary>
		/// Output pixel (i, j) stands at map position (position.x + i*stride, position.y + j*stride); a polynomial of
		/// the given order, fitted by least squares from the Map control points to the matching image points, gives
		/// the place in From to sample. Sizes of 0 take From's; T and B are From's; samples outside From are 0.
		/// </summary>
		public void Warp(Image From, Points image, Points Map, int order, Point position, float stride, ResamplingTypes Resampling, int sizeX, int sizeY, int sizeZ)
		{
			int terms = (order + 1) * (order + 2) / 2;
			if (order < 0 || image.Count != Map.Count || Map.Count < terms)
				throw new ArgumentException();

			// Map coordinates are centred and scaled to keep the normal equations well conditioned.
			double mx = 0, my = 0, scale = 0;
			foreach (Point p in Map) { mx += p.x; my += p.y; }
			mx /= Map.Count; my /= Map.Count;
			foreach (Point p in Map) scale = Math.Max(scale, Math.Max(Math.Abs(p.x - mx), Math.Abs(p.y - my)));
			if (scale == 0) scale = 1;

			double[,] ata = new double[terms, terms + 2];
			for (int n = 0; n < Map.Count; ++n)
			{
				double[] row = PolynomialTerms((Map[n].x - mx) / scale, (Map[n].y - my) / scale, order);
				for (int i = 0; i < terms; ++i)
				{
					for (int j = 0; j < terms; ++j)
						ata[i, j] += row[i] * row[j];
					ata[i, terms] += row[i] * image[n].x;
					ata[i, terms + 1] += row[i] * image[n].y;
				}
			}
			double[,] c = SolveLinear(ata, terms, 2);

			int fromX = From.SizeX, fromY = From.SizeY, fromZ = From.SizeZ, fromT = From.SizeT, fromB = From.SizeB;
			int outX = sizeX > 0 ? sizeX : fromX, outY = sizeY > 0 ? sizeY : fromY, outZ = sizeZ > 0 ? sizeZ : fromZ;
			int planesZ = Math.Min(outZ, fromZ);
			double[][,] planes = new double[planesZ * fromT * fromB][,];
			for (int k = 0; k < planes.Length; ++k)
				planes[k] = From.Plane(k / (fromT * fromB), k / fromB % fromT, k % fromB);

			// Source positions are the same for every plane.
			double[,] sx = new double[outY, outX], sy = new double[outY, outX];
			float px = position != null ? position.x : 0, py = position != null ? position.y : 0;
			for (int j = 0; j < outY; ++j)
			{
				for (int i = 0; i < outX; ++i)
				{
					double[] row = PolynomialTerms((px + i * stride - mx) / scale, (py + j * stride - my) / scale, order);
					for (int t = 0; t < terms; ++t)
					{
						sx[j, i] += c[t, 0] * row[t];
						sy[j, i] += c[t, 1] * row[t];
					}
				}
			}

			Create(outX, outY, outZ, fromT, fromB, From.PixelType);
			double[,] result = new double[outY, outX];
			for (int k = 0; k < planes.Length; ++k)
			{
				for (int j = 0; j < outY; ++j)
					for (int i = 0; i < outX; ++i)
						result[j, i] = Sample(planes[k], sx[j, i], sy[j, i], Resampling);
				SetPixels(0, 0, k / (fromT * fromB), k / fromB % fromT, k % fromB, result);
			}
		}

		/// <summary>
		/// The terms u^i v^j with i + j up to order, in order of rising degree.
		/// </summary>
		private static double[] PolynomialTerms(double u, double v, int order)
		{
			double[] terms = new double[(order + 1) * (order + 2) / 2];
			int n = 0;
			for (int degree = 0; degree <= order; ++degree)
				for (int j = 0; j <= degree; ++j)
					terms[n++] = Math.Pow(u, degree - j) * Math.Pow(v, j);
			return terms;
		}

		/// <summary>
		/// Solves the n by n system whose right-hand sides are the last columns of a, by elimination with partial
		/// pivoting; a singular system (too few distinct control points) throws ArgumentException.
		/// </summary>
		private static double[,] SolveLinear(double[,] a, int n, int rhs)
		{
			for (int col = 0; col < n; ++col)
			{
				int pivot = col;
				for (int r = col + 1; r < n; ++r)
					if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col]))
						pivot = r;
				if (Math.Abs(a[pivot, col]) < 1e-12)
					throw new ArgumentException();
				for (int k = 0; k < n + rhs; ++k)
				{
					double swap = a[col, k]; a[col, k] = a[pivot, k]; a[pivot, k] = swap;
				}
				for (int r = 0; r < n; ++r)
				{
					if (r == col) continue;
					double f = a[r, col] / a[col, col];
					for (int k = col; k < n + rhs; ++k)
						a[r, k] -= f * a[col, k];
				}
			}
			double[,] x = new double[n, rhs];
			for (int r = 0; r < n; ++r)
				for (int k = 0; k < rhs; ++k)
					x[r, k] = a[r, n + k] / a[r, r];
			return x;
		}

		/// <summary>
		/// The plane's value at (x, y) with ExtractRectangle's taps, neighbours beyond the edge taken from the edge;
		/// 0 outside the plane.
		/// </summary>
		private static double Sample(double[,] plane, double x, double y, ResamplingTypes resampling)
		{
			int w = plane.GetLength(1), h = plane.GetLength(0), fx, fy;
			double[] wx = Taps(resampling, x, out fx), wy = Taps(resampling, y, out fy);
			if (resampling == ResamplingTypes.NearestNeighbour ? (uint)fx >= (uint)w || (uint)fy >= (uint)h : x < 0 || x > w - 1 || y < 0 || y > h - 1)
				return 0;
			double sum = 0;
			for (int j = 0; j < wy.Length; ++j)
				for (int i = 0; i < wx.Length; ++i)
					sum += wy[j] * wx[i] * plane[Math.Min(Math.Max(fy + j, 0), h - 1), Math.Min(Math.Max(fx + i, 0), w - 1)];
			return sum;
		}
	}
}
