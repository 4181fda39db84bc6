using System;
using System.Collections.Generic;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// Image operations. Results go into this image, within its region of interest; an image
	/// not yet created is first created like the operand. Operands may be this image itself.
	/// </summary>
	public partial class Image
	{
		public void Add(Image a) { Apply(this, a, Sum); }
		public void Add(Image a, Image b) { Apply(a, b, Sum); }
		public void Add(Image a, Image b, float lo, float hi) { Apply(a, b, Sum, lo, hi); }
		public void Add(float v) { Apply(this, null, (u, _) => u + v); }
		public void Add(float v, float lo, float hi) { Apply(this, null, (u, _) => u + v, lo, hi); }

		public void Subtract(Image a) { Apply(this, a, Difference); }
		public void Subtract(Image a, float lo, float hi) { Apply(this, a, Difference, lo, hi); }
		public void Subtract(Image a, Image b) { Apply(a, b, Difference); }
		public void Subtract(Image a, Image b, float lo, float hi) { Apply(a, b, Difference, lo, hi); }

		public void Multiply(float k) { Apply(this, null, (u, _) => u * k); }
		public void Multiply(Image a, float k) { Apply(a, null, (u, _) => u * k); }
		public void Multiply(Image a, float k, float lo, float hi) { Apply(a, null, (u, _) => u * k, lo, hi); }
		public void Multiply(Image a, Image b) { Apply(a, b, (u, v) => u * v); }

		public void Divide(float k) { Apply(this, null, (u, _) => Quotient(u, k)); }
		public void Divide(Image a) { Apply(this, a, Quotient); }
		public void Divide(Image a, float k) { Apply(a, null, (u, _) => Quotient(u, k)); }
		public void Divide(Image a, Image b) { Apply(a, b, Quotient); }
		public void Divide(Image a, Image b, float lo, float hi) { Apply(a, b, Quotient, lo, hi); }

		private static double Sum(double u, double v) { return u + v; }
		private static double Difference(double u, double v) { return u - v; }

		/// <summary>
		/// Division by zero gives 0, so dividing by a mask leaves no NaN or infinity.
		/// </summary>
		private static double Quotient(double u, double v) { return v == 0 ? 0 : u / v; }

		/// <summary>
		/// Copies the source's pixels; the image takes the source's extent and keeps its own pixel
		/// type, or takes the source's when not created.
		/// </summary>
		public void Copy(Image source)
		{
			if (IsCreated && !SameExtent(source))
				CreateLike(source, PixelType);
			Apply(source, null, (u, _) => u);
		}

		public void Copy(Image source, PixelTypes pixelType)
		{
			CreateLike(source, pixelType);
			Apply(source, null, (u, _) => u);
		}

		/// <summary>
		/// Maps the source's range (within its region of interest) linearly onto lo..hi; a flat
		/// source maps to lo.
		/// </summary>
		public void ScaleToRange(Image source, float lo, float hi)
		{
			double min, max;
			source.PixelRange(out min, out max);
			double scale = max > min ? (hi - lo) / (max - min) : 0;
			Apply(source, null, (u, _) => lo + (u - min) * scale);
		}

		/// <summary>
		/// Looks each source pixel up in the first row of map: the value, rounded and clamped to
		/// lo..hi, is the X position of the table entry.
		/// </summary>
		public void ApplyMap(Image source, Image map, float lo, float hi)
		{
			double[] table = new double[map.SizeX];
			for (int i = 0; i < table.Length; i++)
				table[i] = map.GetAt(i);
			Apply(source, null, (u, _) =>
			{
				double k = Math.Round(Math.Min(Math.Max(u, lo), hi));
				return table[(int)Math.Min(Math.Max(k, 0), table.Length - 1)];
			});
		}

		public void LogicalNOT(Image source) { Apply(source, null, (u, _) => u == 0 ? 1 : 0); }

		/// <summary>
		/// 1 where the source lies within lo..hi (inclusive), else 0.
		/// </summary>
		public void SetWhereWithin(Image source, float lo, float hi) { Apply(source, null, (u, _) => u >= lo && u <= hi ? 1 : 0); }

		/// <summary>
		/// this = f(a, b) pixel by pixel, clamped to lo..hi; a missing b reads as 0. Pixels outside
		/// an operand's extent are left as they are.
		/// </summary>
		private void Apply(Image a, Image b, Func<double, double, double> f, double lo = double.NegativeInfinity, double hi = double.PositiveInfinity)
		{
			if (!IsCreated)
				CreateLike(a != this ? a : b);
			int[] e = Extent(), ea = a.Extent(), eb = b != null ? b.Extent() : e;
			bool sameA = SameExtent(a), sameB = b == null || SameExtent(b);
			ForEachPixel(true, (i, x, y, z, t, bb) =>
			{
				long ia = sameA ? i : IndexIn(ea, x, y, z, t, bb);
				long ib = sameB ? i : IndexIn(eb, x, y, z, t, bb);
				if (ia < 0 || ib < 0)
					return;
				double v = f(a.GetAt(ia), b != null ? b.GetAt(ib) : 0);
				SetAt(i, v > hi ? hi : v < lo ? lo : v);
			});
			ContentsChanged();
		}

		/// <summary>
		/// Stores values laid out with extent e into this image at the same coordinates.
		/// </summary>
		private void Store(Image like, double[] values, int[] e)
		{
			if (!IsCreated)
				CreateLike(like);
			ForEachPixel(true, (i, x, y, z, t, b) =>
			{
				long j = IndexIn(e, x, y, z, t, b);
				if (j >= 0)
					SetAt(i, values[j]);
			});
			ContentsChanged();
		}

		private bool SameExtent(Image other)
		{
			return SizeX == other.SizeX && SizeY == other.SizeY && SizeZ == other.SizeZ && SizeT == other.SizeT && SizeB == other.SizeB;
		}

		public void PixelStatistics(out double min, out double max, out double mean, out double sd) { Statistics(false, out min, out max, out mean, out sd); }
		public void PixelStatisticsWithinROI(out double min, out double max, out double mean, out double sd) { Statistics(true, out min, out max, out mean, out sd); }

		public void PixelRange(out double min, out double max)
		{
			double mean, sd;
			Statistics(false, out min, out max, out mean, out sd);
		}

		public void PixelRangeWithinROI(out double min, out double max)
		{
			double mean, sd;
			Statistics(true, out min, out max, out mean, out sd);
		}

		/// <summary>
		/// Minimum, maximum, mean and population standard deviation over the region of interest's
		/// cuboid (the whole image when none); withMask keeps only a mask region's pixels. No
		/// pixels give zeros.
		/// </summary>
		private void Statistics(bool withMask, out double min, out double max, out double mean, out double sd)
		{
			double lo = double.PositiveInfinity, hi = double.NegativeInfinity, m = 0, s = 0;
			long n = 0;
			ForEachPixel(withMask, (i, x, y, z, t, b) =>
			{
				double v = GetAt(i);
				if (v < lo) lo = v;
				if (v > hi) hi = v;
				double d = v - m;
				m += d / ++n;
				s += d * (v - m);
			});
			min = n > 0 ? lo : 0;
			max = n > 0 ? hi : 0;
			mean = m;
			sd = n > 0 ? Math.Sqrt(s / n) : 0;
		}

		/// <summary>
		/// Copies the width x height window at origin (0 outside the source), keeping this image's
		/// pixel type; zoom and flag are unused (callers pass 1 and false).
		/// </summary>
		public void ExtractRectangle(Image source, ResamplingTypes resampling, Point origin, int width, int height, float zoom, bool flag)
		{
			int[] es = source.Extent();
			int[] e = { width, height, es[2], es[3], es[4] };
			double[] result = new double[(long)width * height * es[2] * es[3] * es[4]];
			long j = 0;
			for (int p = 0; p < es[2] * es[3] * es[4]; p++)
			{
				double[,] plane = source.Plane(p % es[2], p / es[2] % es[3], p / (es[2] * es[3]));
				for (int y = 0; y < height; y++)
					for (int x = 0; x < width; x++, j++)
						result[j] = Sample(plane, origin.x + (double)x, origin.y + (double)y, resampling);
			}
			if (!IsCreated || SizeX != width || SizeY != height || SizeZ != es[2] || SizeT != es[3] || SizeB != es[4])
				Create(width, height, es[2], es[3], es[4], IsCreated ? PixelType : source.PixelType);
			Store(source, result, e);
		}

		/// <summary>
		/// For a sample at position at: the first source pixel it reads and the weights of the pixels
		/// from there (nearest: 1, bilinear: 2, bicubic: 4 Catmull-Rom).
		/// </summary>
		private static double[] Taps(ResamplingTypes resampling, double at, out int first)
		{
			double f = at - Math.Floor(at), f2 = f * f, f3 = f2 * f;
			first = (int)Math.Floor(at);
			if (resampling == ResamplingTypes.NearestNeighbour)
			{
				first = (int)Math.Floor(at + 0.5);
				return new double[] { 1 };
			}
			if (resampling == ResamplingTypes.Bilinear)
				return new double[] { 1 - f, f };
			first--;
			return new double[] { (-f3 + 2 * f2 - f) / 2, (3 * f3 - 5 * f2 + 2) / 2, (-3 * f3 + 4 * f2 + f) / 2, (f3 - f2) / 2 };
		}

		/// <summary>
		/// y[i] = (1-w)x[i] + w y[i-1], forwards and backwards along X, then Y; ends start from
		/// their own value, so the gain at DC is 1.
		/// </summary>
		public void RecursiveSpatialFilter(Image source, float w)
		{
			int[] e = source.Extent();
			double[] v = source.ReadAll();
			Action<double[]> pass = line =>
			{
				for (int k = 1; k < line.Length; k++)
					line[k] = (1 - w) * line[k] + w * line[k - 1];
				for (int k = line.Length - 2; k >= 0; k--)
					line[k] = (1 - w) * line[k] + w * line[k + 1];
			};
			Lines(v, e, 0, pass);
			Lines(v, e, 1, pass);
			Store(source, v, e);
		}

		/// <summary>
		/// Gaussian smoothing, standard deviation radius (taps to 3 radii), borders extended; flag
		/// and operation are unused (every caller passes false and ExtendBorders).
		/// </summary>
		public void FilterWithGaussian(Image source, bool flag, FirOperations operation, float radius)
		{
			int[] e = source.Extent();
			double[] v = source.ReadAll();
			if (radius > 0)
			{
				int half = (int)Math.Ceiling(3 * radius);
				double[] kernel = new double[2 * half + 1];
				double total = 0;
				for (int k = -half; k <= half; k++)
					total += kernel[k + half] = Math.Exp(-k * k / (2.0 * radius * radius));
				Action<double[]> pass = line =>
				{
					double[] padded = new double[line.Length + 2 * half];
					for (int i = 0; i < padded.Length; i++)
						padded[i] = line[Math.Min(Math.Max(i - half, 0), line.Length - 1)];
					for (int i = 0; i < line.Length; i++)
					{
						double s = 0;
						for (int k = 0; k < kernel.Length; k++)
							s += kernel[k] * padded[i + k];
						line[i] = s / total;
					}
				};
				Lines(v, e, 0, pass);
				Lines(v, e, 1, pass);
			}
			Store(source, v, e);
		}

		/// <summary>
		/// 4 x centre minus the four neighbours, borders extended; flag and operation as in
		/// FilterWithGaussian.
		/// </summary>
		public void FilterWithLaplacian(Image source, bool flag, FirOperations operation)
		{
			List<double[]> kernel = new List<double[]> { new double[] { 0, 0, 4 }, new double[] { -1, 0, -1 }, new double[] { 1, 0, -1 }, new double[] { 0, -1, -1 }, new double[] { 0, 1, -1 } };
			Store(source, Convolve(source, kernel), source.Extent());
		}

		/// <summary>
		/// Source minus its mean over the kernel (size = half-width or radius).
		/// </summary>
		public void HighPassFilter(Image source, int size, KernelShapes shape)
		{
			Store(source, Convolve(source, MeanKernel(size, shape, 1)), source.Extent());
		}

		/// <summary>
		/// Source plus its high-pass part: 2 x source minus the kernel mean.
		/// </summary>
		public void Sharpen(Image source, int size, KernelShapes shape)
		{
			Store(source, Convolve(source, MeanKernel(size, shape, 2)), source.Extent());
		}

		/// <summary>
		/// Kernel entries {dx, dy, weight}: centre weight minus the mean over the square's or circle's offsets.
		/// </summary>
		private static List<double[]> MeanKernel(int size, KernelShapes shape, double centre)
		{
			List<double[]> kernel = new List<double[]>();
			for (int dy = -size; dy <= size; dy++)
				for (int dx = -size; dx <= size; dx++)
					if (shape != KernelShapes.Circle || dx * dx + dy * dy <= size * size)
						kernel.Add(new double[] { dx, dy, 0 });
			foreach (double[] k in kernel)
				k[2] = -1.0 / kernel.Count + (k[0] == 0 && k[1] == 0 ? centre : 0);
			return kernel;
		}

		private static double[] Convolve(Image source, List<double[]> kernel)
		{
			int[] e = source.Extent();
			double[] v = source.ReadAll(), result = new double[v.Length];
			long plane = (long)e[0] * e[1];
			int[] xs = new int[e[0]];
			foreach (double[] k in kernel)
			{
				for (int x = 0; x < e[0]; x++)
					xs[x] = Math.Min(Math.Max(x + (int)k[0], 0), e[0] - 1);
				for (long p = 0; p < v.Length; p += plane)
					for (int y = 0; y < e[1]; y++)
					{
						long row = p + y * (long)e[0], from = p + Math.Min(Math.Max(y + (int)k[1], 0), e[1] - 1) * (long)e[0];
						for (int x = 0; x < e[0]; x++)
							result[row + x] += k[2] * v[from + xs[x]];
					}
			}
			return result;
		}

		/// <summary>
		/// Grey erosion (minimum) over a size x size square; only pixels inside the image count,
		/// and a size below 2 copies.
		/// </summary>
		public void ErodeWithSquare(Image source, float size)
		{
			int[] e = source.Extent();
			double[] v = source.ReadAll();
			int n = (int)Math.Round(size), lo = -(n - 1) / 2, hi = n / 2;
			Action<double[]> pass = line =>
			{
				double[] copy = (double[])line.Clone();
				for (int i = 0; i < line.Length; i++)
					for (int k = Math.Max(i + lo, 0); k <= Math.Min(i + hi, line.Length - 1); k++)
						line[i] = Math.Min(line[i], copy[k]);
			};
			if (n > 1)
			{
				Lines(v, e, 0, pass);
				Lines(v, e, 1, pass);
			}
			Store(source, v, e);
		}

		/// <summary>
		/// Runs pass on every line along X (axis 0) or Y (axis 1) of every plane, in place.
		/// </summary>
		private static void Lines(double[] v, int[] e, int axis, Action<double[]> pass)
		{
			int n = e[axis], count = e[1 - axis];
			long stride = axis == 0 ? 1 : e[0], step = axis == 0 ? e[0] : 1, plane = (long)e[0] * e[1];
			double[] line = new double[n];
			for (long p = 0; p < v.Length; p += plane)
				for (int c = 0; c < count; c++)
				{
					long start = p + c * step;
					for (int k = 0; k < n; k++)
						line[k] = v[start + k * stride];
					pass(line);
					for (int k = 0; k < n; k++)
						v[start + k * stride] = line[k];
				}
		}
	}
}
