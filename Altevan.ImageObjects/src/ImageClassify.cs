using System;
using System.Collections.Generic;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// Per-pixel classification of a multi-band image against colour classes.
	/// </summary>
	public partial class Image
	{
		/// <summary>
		/// Every stride-th pixel of From (in X and Y) gets 1 + the index of the class whose mean is nearest in band
		/// space, or 0 when thresholds are given and that distance exceeds the class's threshold.
		/// </summary>
		public void ClassifyByMinimumDistance(Image From, int stride, List<ColorStatistics> colorStatistics, List<float> thresholds)
		{
			CheckClassLists(colorStatistics, thresholds, null);
			Classify(From, stride, colorStatistics, delegate(double[] pixel)
			{
				int best = -1;
				double bestDistance = double.MaxValue;
				for (int k = 0; k < colorStatistics.Count; ++k)
				{
					double d2 = 0;
					for (int i = 0; i < pixel.Length; ++i)
					{
						double d = pixel[i] - colorStatistics[k].get_Mean(i);
						d2 += d * d;
					}
					if (d2 < bestDistance)
					{
						bestDistance = d2;
						best = k;
					}
				}
				return thresholds != null && Math.Sqrt(bestDistance) > thresholds[best] ? -1 : best;
			});
		}

		/// <summary>
		/// Every stride-th pixel of From gets 1 + the index of the most probable class (Gaussian with the class's mean
		/// and covariance, weighted by its prior; equal priors when null), among the classes whose likelihood relative
		/// to their peak, exp(-d²/2) with d the Mahalanobis distance, reaches their threshold; 0 when none does.
		/// </summary>
		public void ClassifyByMaximumLikelihood(Image From, int stride, List<ColorStatistics> colorStatistics, List<float> thresholds, List<float> priors)
		{
			CheckClassLists(colorStatistics, thresholds, priors);
			int classes = colorStatistics.Count;
			double[][,] cholesky = new double[classes][,];
			double[] constant = new double[classes];
			for (int k = 0; k < classes; ++k)
			{
				ColorStatistics s = colorStatistics[k];
				int n = s.NumberOfBands;
				// A small ridge keeps flat (zero-variance) classes usable.
				double ridge = 1e-12;
				for (int i = 0; i < n; ++i)
					ridge = Math.Max(ridge, 1e-6 * s[i, i]);
				double[,] l = new double[n, n];
				for (int i = 0; i < n; ++i)
				{
					for (int j = 0; j <= i; ++j)
					{
						double sum = s[i, j] + (i == j ? ridge : 0);
						for (int m = 0; m < j; ++m)
							sum -= l[i, m] * l[j, m];
						l[i, j] = i == j ? Math.Sqrt(Math.Max(sum, ridge)) : sum / l[j, j];
					}
					constant[k] -= Math.Log(l[i, i]);
				}
				cholesky[k] = l;
				if (priors != null)
					constant[k] += Math.Log(priors[k]);
			}
			Classify(From, stride, colorStatistics, delegate(double[] pixel)
			{
				int best = -1;
				double bestScore = double.NegativeInfinity;
				for (int k = 0; k < classes; ++k)
				{
					double[,] l = cholesky[k];
					double[] z = new double[pixel.Length];
					double d2 = 0;
					for (int i = 0; i < pixel.Length; ++i)
					{
						double r = pixel[i] - colorStatistics[k].get_Mean(i);
						for (int m = 0; m < i; ++m)
							r -= l[i, m] * z[m];
						z[i] = r / l[i, i];
						d2 += z[i] * z[i];
					}
					if (thresholds != null && Math.Exp(-d2 / 2) < thresholds[k])
						continue;
					double score = constant[k] - d2 / 2;
					if (best < 0 || score > bestScore)
					{
						bestScore = score;
						best = k;
					}
				}
				return best;
			});
		}

		private static void CheckClassLists(List<ColorStatistics> colorStatistics, List<float> thresholds, List<float> priors)
		{
			// As NewLineOfFloats requires, each list given has one value per class.
			if ((thresholds != null && thresholds.Count != colorStatistics.Count) || (priors != null && priors.Count != colorStatistics.Count))
				throw new ArgumentException();
		}

		/// <summary>
		/// Makes this image a Pixel2Byte label image of From's every stride-th pixel in X and Y (all Z and T planes),
		/// each labelled 1 + the class that classOf picks from the pixel's first NumberOfBands bands, or 0 for none (-1).
		/// </summary>
		private void Classify(Image From, int stride, List<ColorStatistics> colorStatistics, Func<double[], int> classOf)
		{
			int w = From.SizeX, h = From.SizeY, sizeZ = From.SizeZ, sizeT = From.SizeT;
			int bands = colorStatistics[0].NumberOfBands;
			int outX = (w + stride - 1) / stride, outY = (h + stride - 1) / stride;
			double[][][,] planes = new double[sizeZ * sizeT][][,];
			for (int p = 0; p < planes.Length; ++p)
			{
				planes[p] = new double[bands][,];
				for (int b = 0; b < bands; ++b)
					planes[p][b] = From.Plane(p / sizeT, p % sizeT, b);
			}
			Create(outX, outY, sizeZ, sizeT, 1, PixelTypes.Pixel2Byte);
			double[,] labels = new double[outY, outX];
			double[] pixel = new double[bands];
			for (int p = 0; p < planes.Length; ++p)
			{
				for (int j = 0; j < outY; ++j)
				{
					for (int i = 0; i < outX; ++i)
					{
						for (int b = 0; b < bands; ++b)
							pixel[b] = planes[p][b][j * stride, i * stride];
						labels[j, i] = classOf(pixel) + 1;
					}
				}
				SetPixels(0, 0, p / sizeT, p % sizeT, 0, labels);
			}
		}
	}
}
