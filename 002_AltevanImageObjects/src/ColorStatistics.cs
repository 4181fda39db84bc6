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
		/// Points at the start of the native object; the COM interface lies 4 bytes further in.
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
			List<List<float>> covariances = new List<List<float>>();
			for(int i = 0; i < NumberOfBands; ++ i)
			{
				min.Add(get_MinimumValue(i));
				max.Add(get_MaximumValue(i));
				mean.Add(get_Mean(i));
				stdev.Add(get_StandardDeviation(i));
				
				List<float> band = new List<float>();
				// Only the upper triangle, j >= i, is stored, since the matrix is symmetric.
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
		
		unsafe internal static ColorStatistics Create(IDispatch *existing)
		{
			if(null != existing) return new ColorStatistics(existing);
			return null;
		}
	
		public void Create(Image sourceImage, Patch patch)
		{
			// A null or empty patch is rejected before any statistics are computed.
			if(null == patch) throw new ArgumentNullException();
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
			return (IIOColorStatistics*)(((byte*)m_pObject) + 4);
		}

		unsafe void Set(int bands, int count, std.ael *mean, std.aem *sumD2, std.ael *mini, std.ael *maxi)
		{			
			Area = count;
			
			// Dividing by count - 1 gives sample variances; a count of 1 divides by zero here and
			// a count of 0 gives -1.
			double scale = 1.0 / (count - 1);
			for(int i = 0; i < bands; ++i)
			{
				double *pMean = Module1.ctu(mean, (uint)i);
				set_Mean(i, (float)*pMean);
				double sigmaxx = *Module1.ctu(Module1.cty(sumD2, (uint)i), (uint)i)*scale;
				
				// Rounding can make a diagonal sum slightly negative; it is clamped so Sqrt never
				// returns NaN.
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

				for(int j = 0; j < i; ++j)
				{
					double covariance = *Module1.ctu(Module1.cty(sumD2, (uint)i), (uint)j)*scale;
					float f = (float)covariance;
					// Both symmetric cells are set, so the matrix reads the same either way round.
					this[i, j] = f;
					this[j, i] = f;
				}
			}
		}
		#endregion Hidden Headers
		
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
