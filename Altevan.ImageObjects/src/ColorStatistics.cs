/*
 * Holds per-band statistics of an image region: mean, standard deviation, minimum, maximum and a
 * full band-by-band covariance matrix, all stored in arrays sized to the band count. The Create
 * overloads turn a single patch or a list of polygons into a list of patches and pass it to
 * Create(Image, List<Patch>), which gathers every covered pixel and fills the arrays. An instance
 * can instead wrap a native object through the internal pointer constructor, in which case it has
 * no bands. GetObjectData writes the arrays out, and Dispose releases the wrapped pointer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// Per-band colour statistics of an image region.
	/// </summary>
	[Serializable()]	
	public partial class ColorStatistics : ISerializable, IDisposable
	{
		/// <summary>
		/// Offset pointer to the wrapped native object; null unless built by the IDispatch
		/// constructor.
		/// </summary>
		private unsafe ATL.re* m_pObject;

		#region ISerializable Members
		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{			
			info.AddValue("ColorStatisticsSerializationVersion", 0);
			info.AddValue("NumberOfBands", NumberOfBands);
			info.AddValue("Area", (int)Area);
			
			List<float> min = new List<float>();
			List<float> max = new List<float>();
			List<float> mean = new List<float>();
			List<float> stdev = new List<float>();
			// Only the upper triangle is written: row i holds entries (i, i) to (i, last band), so
			// 3 bands give rows of 3, 2 and 1 values.
			List<List<float>> covariances = new List<List<float>>();
			for(int i = 0; i < NumberOfBands; ++ i)
			{
				min.Add(get_MinimumValue(i));
				max.Add(get_MaximumValue(i));
				mean.Add(get_Mean(i));
				stdev.Add(get_StandardDeviation(i));
				
				List<float> band = new List<float>();
				for(int j = i; j < NumberOfBands; ++ j)
				{
					band.Add(this[i, j]);
				}
				covariances.Add(band);
			}

			info.AddValue("MinimumValues",min);
			info.AddValue("MaximumValues",max);
			info.AddValue("Means",mean);
			info.AddValue("StandardDeviations",stdev);
			info.AddValue("Covariances",covariances);
		}
		#endregion
		
		/// <summary>
		/// Returns null rather than a wrapper when no native object is given.
		/// </summary>
		unsafe internal static ColorStatistics Create(IDispatch *existing)
		{
			if(null != existing) return new ColorStatistics(existing);
			return null;
		}
	
		public void Create(Image sourceImage, Patch patch)
		{
			if(null == patch) throw new ArgumentNullException();
			// An empty patch is rejected here, but the list overload accepts empty patches.
			if(patch.IsEmpty) throw new ArgumentException();		
			
			List<Patch> patches = new List<Patch>();
			patches.Add(patch);
            
			Create(sourceImage, patches);
		}
		
		public void Create(Image sourceImage, List<List<System.Drawing.Point>> polygons)
		{
			if(null == polygons) throw new ArgumentNullException();
			List<Patch> patches = new List<Patch>();
			foreach(List<System.Drawing.Point> polygon in polygons)
			{
				// Each polygon becomes its own patch, and their pixels are pooled in one set of
				// statistics.
				patches.Add(new Patch(polygon)); 
			}

			Create(sourceImage, patches);
		}

		public void Create(Image sourceImage, List<Points> polygons)
		{
			if(null == polygons) throw new ArgumentNullException();
			List<Patch> patches = new List<Patch>();
			foreach(Points polygon in polygons)
			{
				patches.Add(new Patch(polygon)); 
			}

			Create(sourceImage, patches);
		}

		#region Headers Hidden from Client

		/// <summary>
		/// Get the real COM object.
		/// </summary>
		/// <returns>IOByteColorStatistics *</returns>
		unsafe internal IIOColorStatistics *COMObject()
		{	
			if(null == m_pObject) return null;
			// Adds back the 4 bytes the wrapping constructor subtracted, so this returns the
			// pointer originally passed in.
			return (IIOColorStatistics*)(((byte*)m_pObject) + 4);
		}

		/// <summary>
		/// The set_ helpers and indexer write into the existing arrays, so they must already hold
		/// at least bands entries.
		/// </summary>
		unsafe void Set(int bands, int count, std.ael *mean, std.aem *sumD2, std.ael *mini, std.ael *maxi)
		{			
			Area = count;
			
			// Dividing by count - 1 gives sample variances; a single pixel divides by 1, so its
			// zero sums give zero rather than NaN.
			double scale = 1.0 / Math.Max(count - 1, 1);
			for(int i = 0; i < bands; ++i)
			{
				double *pMean = Module1.ctu(mean, (uint)i);
				set_Mean(i, (float)*pMean);
				double sigmaxx = *Module1.ctu(Module1.cty(sumD2, (uint)i), (uint)i)*scale;
				
				if(sigmaxx < 0)
				{
					sigmaxx = 0;
				}
				float variance = (float)sigmaxx;
				this[i , i] = variance;
				set_StandardDeviation(i, (float)Math.Sqrt(sigmaxx));
				double *pMin = Module1.ctu(mini, (uint)i);
				set_MinimumValue(i, (float)*pMin);
				double *pMax = Module1.ctu(maxi, (uint)i);
				set_MaximumValue(i, (float)*pMax);

				// Only j < i is read from the source, and each value is mirrored so the matrix
				// stays symmetric.
				for(int j = 0; j < i; ++j)
				{
					double covariance = *Module1.ctu(Module1.cty(sumD2, (uint)i), (uint)j)*scale;
					float f = (float)covariance;
					this[i, j] = f;
					this[j, i] = f;
				}
			}
		}
		#endregion Hidden Headers

		/// <summary>
		/// Empty by default, so NumberOfBands is 0 until Create sizes these arrays.
		/// </summary>
		private float[] m_mean = new float[0], m_standardDeviation = new float[0], m_minimum = new float[0], m_maximum = new float[0];
		private float[,] m_covariance = new float[0, 0];

		public ColorStatistics()
		{
		}

		/// <summary>
		/// Wraps an existing native object, holding a reference to it; its values are not readable here, so it has no bands.
		/// </summary>
		unsafe internal ColorStatistics(IDispatch *existing)
		{
			// Stored 4 bytes below the given pointer; COMObject reverses the offset.
			m_pObject = (ATL.re*)(((byte*)existing) - 4);
			Module1.AddRefRe(m_pObject);
		}

		public int NumberOfBands { get { return m_mean.Length; } }
		public int Area { get; private set; }
		public float get_Mean(int band) { return m_mean[band]; }
		public void set_Mean(int band, float value) { m_mean[band] = value; }
		public float get_StandardDeviation(int band) { return m_standardDeviation[band]; }
		public void set_StandardDeviation(int band, float value) { m_standardDeviation[band] = value; }
		public float get_MinimumValue(int band) { return m_minimum[band]; }
		public void set_MinimumValue(int band, float value) { m_minimum[band] = value; }
		public float get_MaximumValue(int band) { return m_maximum[band]; }
		public void set_MaximumValue(int band, float value) { m_maximum[band] = value; }

		/// <summary>
		/// Covariance of bands i and j; the diagonal holds the variances.
		/// </summary>
		public float this[int i, int j]
		{
			get { return m_covariance[i, j]; }
			set { m_covariance[i, j] = value; }
		}

		/// <summary>
		/// Statistics of every band of the source image over the pixels of the patches (plane z = t = 0), as Set
		/// computes them: sample variances and covariances, dividing by count - 1 (by 1 for a single pixel). Chords
		/// beyond the image are clipped.
		/// </summary>
		public void Create(Image sourceImage, List<Patch> patches)
		{
			if(null == patches) throw new ArgumentNullException();
			// Band count and image size come from the source image, so NumberOfBands afterwards
			// matches that image.
			int bands = sourceImage.SizeB, w = sourceImage.SizeX, h = sourceImage.SizeY;
			double[][,] planes = new double[bands][,];
			for(int b = 0; b < bands; ++b) planes[b] = sourceImage.Plane(0, 0, b);
			List<double[]> pixels = new List<double[]>();
			foreach(Patch patch in patches)
			{
				PatchSequencer seq = new PatchSequencer(patch);
				int y = 0, xs = 0, xe = 0;
				while(seq.Next(ref y, ref xs, ref xe))
				{
					// Rows outside the image are skipped and columns are clamped. For example, a
					// chord from x = -2 to 3 in an image 3 wide reads x = 0 to 2.
					if(y < 0 || y >= h) continue;
					for(int x = Math.Max(xs, 0); x <= Math.Min(xe, w - 1); ++x)
					{
						double[] pixel = new double[bands];
						// Planes are indexed [row, column], so y comes first.
						for(int b = 0; b < bands; ++b) pixel[b] = planes[b][y, x];
						pixels.Add(pixel);
					}
				}
			}

			m_mean = new float[bands]; m_standardDeviation = new float[bands];
			m_minimum = new float[bands]; m_maximum = new float[bands];
			m_covariance = new float[bands, bands];
			int count = pixels.Count;
			Area = count;
			// Sample scaling: 5 pixels divide by 4, and a single pixel divides by 1, giving zero
			// spread rather than a division by zero.
			double scale = 1.0 / Math.Max(count - 1, 1);
			double[] mean = new double[bands];
			for(int i = 0; i < bands; ++i)
			{
				double min = double.MaxValue, max = double.MinValue;
				foreach(double[] pixel in pixels)
				{
					mean[i] += pixel[i];
					min = Math.Min(min, pixel[i]);
					max = Math.Max(max, pixel[i]);
				}
				mean[i] /= count;
				set_Mean(i, (float)mean[i]);
				set_MinimumValue(i, (float)min);
				set_MaximumValue(i, (float)max);
				// Band i's mean is final here, and every earlier band's mean was set on its own
				// pass, so each deviation uses finished means.
				for(int j = 0; j <= i; ++j)
				{
					double sum = 0;
					foreach(double[] pixel in pixels) sum += (pixel[i] - mean[i]) * (pixel[j] - mean[j]);
					float f = (float)(sum * scale);
					this[i, j] = f;
					this[j, i] = f;
				}
				// The variance is clamped at zero before its square root becomes the standard
				// deviation.
				double sigmaxx = Math.Max(0, this[i, i]);
				this[i, i] = (float)sigmaxx;
				set_StandardDeviation(i, (float)Math.Sqrt(sigmaxx));
			}
		}

		/// <summary>
		/// Drops the reference to a wrapped native object.
		/// </summary>
		protected virtual unsafe void Dispose(bool disposing)
		{
			if(null != m_pObject)
				*((int*)((byte*)m_pObject + 8)) -= 1;
			m_pObject = null;
		}
		
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
