using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// This class represents an Blob object - this class
	/// holds a Patch which provides key object data and 
	/// additional methods which provide key shape
	/// and pixel intensity characteristics for an Blob object.
	///
	/// <seealso cref="Patch"/> 
	/// </summary>
	[Serializable()]
	public partial class Blob	: ISerializable, IDisposable
	{
		/// <summary>
		/// Constants that are bit vector bitmask values that
		/// indicate the state of Blob
		/// </summary>
		enum BlobState
		{
			/// <summary>
			/// Each flag marks one cached group of derived values; a group is recomputed only when
			/// its bit is clear, and any geometry change resets all of them to validNone.
			/// </summary>
			validIntensity	= 0x10,
			validSpatial	= 0x08,
			validMoment		= 0x04,
			validPerimeter	= 0x02,
			validArea 		= 0x01,
			validNone 		= 0x00
		}

		/// <summary>
		/// Blob-specific object data that is not common with other leaf node Patch-derived
		/// objects.
		/// </summary>
		internal Patch m_patch;
		/// <summary>
		/// Hole blobs are kept apart from the patch; FillHoles and FillHole merge them into it and
		/// then drop them from this list.
		/// </summary>
		internal Blobs m_holes;
		private Image m_intensityImage;
		private BlobExtension m_blobExtension;
		uint m_area;
		
		/// <summary>
		/// Combination of BlobState bits saying which cached values in m_blobExtension can be
		/// returned as they are.
		/// </summary>
		BlobState m_state;

		/// <summary>
		/// Constructor - use deserializing constructor to recreate
		/// a Blob object. Use normal constructor to create blank Blob
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected Blob(SerializationInfo info, System.ValueType context)
		{                                      
			// Create empty blob extension on demand.
			m_blobExtension = null;
			m_state = BlobState.validNone;
						
			// The hole list is not serialized, so a deserialized blob always starts with no holes.
			m_holes = new Blobs();

			// get serialization version number for blob
			int blobSerializationVersion=info.GetInt32("BlobSerializationVersion");
							
			// Only the patch is restored; every derived value is recomputed lazily, so the state
			// stays validNone.
			m_patch = (Patch)info.GetValue("Patch", typeof(Patch));
			m_state = BlobState.validNone;			
		}
		
		internal Blob(Blobs holes)
		{
			m_blobExtension = null;
			m_state = BlobState.validNone;
			m_patch = new Patch();
			m_state = BlobState.validNone;
			m_holes = holes;
		}

		/// <summary>
		/// This method constructs a Blob object from a patch.
		/// </summary>
		public Blob(Patch patch)
		{
			m_blobExtension = null;
			m_state = BlobState.validNone;
			m_patch = patch;
			m_state = BlobState.validNone;
			m_holes = new Blobs();
		}

		/// <summary>
		/// This method constructs an empty Blob object.
		/// </summary>
		public Blob()
		{
			m_blobExtension = null;
			m_state = BlobState.validNone;
			m_patch = new Patch();
			m_state = BlobState.validNone;
			m_holes = new Blobs();
		}

		/// <summary>
		/// Clears the intensity bit and unhooks the change handler so the image no longer calls
		/// back into this blob.
		/// </summary>
		void DetachIntensityImage()
		{
			// ensure checksum information will need to be regenerated
			m_state &= ~BlobState.validIntensity;
			// make sure we don't try to refer back to it
			if(null != m_intensityImage) m_intensityImage.OnImageChange -=new ImageChangeEventHandler(OnIntensityImageChange);
		}

		#region IDispose
		protected virtual void Dispose(bool disposing)
		{
			if(disposing)
			{
				DetachIntensityImage();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion IDispose

		#region ISerialize

		/// <summary>
		/// This properties performs serialization of this objects contents onto
		/// a supplied file stream. Patch itself is serialized using the
		/// virtual base class method.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		/// <returns></returns>
		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			/// write the serialization version - first 
			/// write out the blob serialisation version number
			info.AddValue("BlobSerializationVersion",0);
			// store the  Patch
			info.AddValue("Patch",m_patch);
		}

		#endregion ISerialize

		/// <summary>
		/// Area and the spatial extents come from one pass over the chords, so both are refreshed
		/// together.
		/// </summary>
		void NeedAreaData()
		{
			if((m_state & BlobState.validArea) == 0)
			{
				CalculateSpatialData();
			}
		}

		bool HasAreaData()
		{
			return((m_state & BlobState.validArea) != 0);
		}

		void CalculateAreaData()
		{
			CalculateSpatialData();
		}

		void NeedPerimeterData()
		{
			if((m_state & BlobState.validPerimeter) == 0)
			{
				CalculatePerimeterData();
			}
		}
		bool HasPerimeterData()
		{
			return((m_state & BlobState.validPerimeter) != 0);
		}

		void NeedMomentData()
		{
			if((m_state & BlobState.validMoment) == 0)
			{
				CalculateMomentData();
			}
		}

		bool HasMomentData()
		{
			return((m_state & BlobState.validMoment) != 0);
		}

		/// <summary>
		/// Computes centre of area, principal second moments and long-axis angle from the chords,
		/// relative to the first chord's left end.
		/// </summary>
		void CalculateMomentData()
		{
			// Moments divide by m_area and write into m_blobExtension, which the spatial pass
			// fills in and creates.
			if((m_state & BlobState.validArea) == 0)
			{
				CalculateSpatialData();
			}

			int y = this.m_patch.YFirst;
			// Sums are taken relative to a point inside the blob so the float accumulators stay
			// small and keep their precision.
			Point reference = new Point(this.m_patch.TransitionsAt(y).XFirst, y);
			float xr = reference.x;
			float yr = reference.y;

			BlobExtension blobExtension = this.m_blobExtension;

			// An empty blob would divide by zero below, so its moments and angle are set to zero
			// instead.
			if(m_area > 0)
			{
				float sumArea = 0.0F;
				float sumYA = 0.0F;
				float sumXXA = 0.0F;
				float sumYYA = 0.0F;
				float sumXYA = 0.0F;

				int row = 0;
				int xMin = 0;
				int xMax = 0;
				float dy;
				float left;
				float right;
				float leftProduct;
				float rightProduct;
				float areaSlice;
				float widthSlice;

				PatchSequencer seq = new PatchSequencer(this.m_patch);
				while(seq.Next(ref row, ref xMin, ref xMax))
				{		
					dy = row - yr;
					left = xMin - xr;
					right = xMax - xr;
					// Twice the sum of the integers from left to right equals (right+1)*right -
					// (left-1)*left; for example left=2, right=4 gives 20-2=18=2*(2+3+4).
					leftProduct = (left - 1) * left;
					rightProduct = (right + 1) * right;
					areaSlice = rightProduct - leftProduct;
					sumArea += areaSlice;
					widthSlice = (right - left + 1) * dy;
					sumYA += widthSlice;
					sumYYA += widthSlice * dy;
					sumXYA += areaSlice * dy;
					// This term is the sum of 6*x squared over the chord, built from closed-form
					// differences; for left=0, right=1 it gives 3*2-0=6=6*(0+1).
					sumXXA += (right * 2 + 1) * rightProduct - (left * 2 - 1) * leftProduct;
				}

				// sumArea holds twice the first moment, hence the factor 2; the mean is then
				// shifted back out of reference coordinates.
				float xMean = sumArea/(2.0F * m_area);
				blobExtension.m_meanX = xMean + xr;
				float yMean = sumYA / m_area;
				blobExtension.m_meanY = yMean + yr;
				float area = m_area;
				// The raw sums become central second moments by dividing by the area and
				// subtracting the squared mean.
				sumXXA = sumXXA/(area * 6) - (xMean * xMean);
				sumYYA = sumYYA / area - (yMean * yMean);
				sumXYA = sumXYA/(area * 2) - (yMean * xMean);

                float ixx = (sumYYA + sumXXA);
                float ixy = (sumXXA - sumYYA) * 0.5F;
                // q is half the gap between the principal moments; the eigenvalues of the 2x2
                // covariance are ixx/2 plus or minus q.
                float q = (float)Math.Sqrt(ixy * ixy + sumXYA * sumXYA);
                float minimum = ixx * 0.5F - q;
				#region testMinimum

				// Float rounding can push a moment just below zero, so it is clamped at zero.
				if(minimum < 0)
				{
					minimum = 0;
				}
				#endregion testMinimum

				blobExtension.m_minPrincipalMoment = minimum;
                
                float maximum = ixx * 0.5F + q;
				#region testMaximum
				if(maximum < 0)
				{
					maximum = 0;
				}
				#endregion testMaximum
				blobExtension.m_maxPrincipalMoment = maximum;
                // When q is zero the moments are the same in every direction and Atan2 would have
                // no defined axis, so the angle is set to zero.
                if (q == 0)
                {
                    blobExtension.m_angleOfLongAxis = 0;
                }
                else
                {
                    blobExtension.m_angleOfLongAxis = (float)Math.Atan2(sumXYA, ixy) * 0.5F;
                }                
			}
			else
			{
				blobExtension.m_minPrincipalMoment = 0.0F;
				blobExtension.m_maxPrincipalMoment = 0.0F;
				blobExtension.m_angleOfLongAxis = 0.0F;
			}
			
			// mark moment data as calculated
			m_state |= BlobState.validMoment;
		}
		  	
		void NeedSpatialData()
		{
			if((m_state & BlobState.validSpatial) == 0)
			{
				CalculateSpatialData();
			}
		}

		bool HasSpatialData()
		{
			return((m_state & BlobState.validSpatial) != 0);
		}

		/// <summary>
		/// A single pass over the chords gathers area, the x range, and the x+y and x-y ranges used
		/// for the diagonal Feret diameters.
		/// </summary>
		void CalculateSpatialData()
		{
			int x = 0, xLeft = 0, xRight = 0;
			int minX = 0, maxX = 0, minDiag1 = 0, minDiag2 = 0, maxDiag1 = 0, maxDiag2 = 0;		  	
			m_area = 0;
		  	
			// The first chord seeds the minima and maxima, so an empty patch leaves them at zero.
			bool firstDone = false;
			PatchSequencer seq = new PatchSequencer(m_patch);
			while(seq.Next(ref x, ref xLeft, ref xRight))
			{
				if(firstDone)
				{
					minX = Math.Min(minX, xLeft);
					maxX = Math.Max(maxX, xRight);
					minDiag1 = Math.Min(minDiag1, x + xLeft);
					maxDiag1 = Math.Max(maxDiag1, x + xRight);
					minDiag2 = Math.Min(minDiag2, xLeft - x);
					maxDiag2 = Math.Max(maxDiag2, xRight - x);
				}
				else
				{
					minX = xLeft;
					maxX = xRight;
					minDiag1 = x + xLeft;
					maxDiag1 = x + xRight;
					minDiag2 = xLeft - x;
					maxDiag2 = xRight - x;
					firstDone = true;
				}
				// Chord ends are inclusive, so a chord from 3 to 5 adds 3 pixels.
				m_area += 1U + (uint)(xRight - xLeft);
			}

			// create storage on demand
			if(null == this.m_blobExtension)
			{
				this.m_blobExtension = new BlobExtension();
			}
		  			  	
			this.m_blobExtension.m_minX = minX;
			this.m_blobExtension.m_maxX = maxX;
			this.m_blobExtension.m_minXplusY = minDiag1;
			this.m_blobExtension.m_maxXplusY = maxDiag1;
			this.m_blobExtension.m_minXminusY = minDiag2;
			this.m_blobExtension.m_maxXminusY = maxDiag2;

			// signal that the spatial area was computed correctly
			this.m_state |= BlobState.validArea | BlobState.validSpatial;
		} 

		/// <summary>
		/// Perimeter from the 2x2 neighbourhoods along the boundary (holes included): each straight
		/// horizontal or vertical run of n edges counts as sqrt(n*n+1) and each corner takes off half
		/// a diagonal, so digital straight lines come out at their true length.
		/// </summary>
		unsafe void CalculatePerimeterData()
		{
			EnsureRoot1PlusNSquared();
			EnsureBlobExtension();
			float perimeter = 0.0F;
			uint edgeProjectionY = 0, corners = 0;
			Dictionary<int, uint> verticalEdgeCounts = new Dictionary<int, uint>();
			NHood22Sequencer seq = new NHood22Sequencer(m_patch);
			int y = 0, x = 0, neighbourhood = 0, start = 0;
			while (seq.NextLine(&y, &neighbourhood))
			{
				// 1 or 2 while a horizontal edge runs between this row and the one above.
				int edge = 0;
				while (seq.Next(&x, &neighbourhood))
				{
					int now = neighbourhood & 3;
					int changed = now ^ (neighbourhood >> 2);
					if ((changed & 1) != 0)
					{
						uint count;
						verticalEdgeCounts.TryGetValue(x, out count);
						verticalEdgeCounts[x] = count + 1;
					}
					else if ((changed & 2) != 0)
					{
						AccountForVerticalEdge(verticalEdgeCounts, x, &perimeter);
					}
					int newEdge = (now == 1 || now == 2) ? now : 0;
					if (newEdge != edge)
					{
						if (edge != 0) AccountForHorizontalEdge(start, x, &perimeter, &edgeProjectionY, &corners);
						start = x;
						edge = newEdge;
					}
				}
			}
			m_blobExtension.m_perimeter = perimeter - corners * 0.707106769f;
			m_blobExtension.m_edgeProjectionY = edgeProjectionY;
			m_state |= BlobState.validPerimeter;
		}

		/// <summary>
		/// Sum, sum of squares, extremes, intensity-weighted centre and principal second moments of
		/// the intensity image over the patch; all zero without an image.
		/// </summary>
		void CalculateIntensityData()
		{
			EnsureBlobExtension();
			BlobExtension blobExtension = m_blobExtension;
			double sum = 0, sumSquared = 0, sumX = 0, sumY = 0, sumXX = 0, sumYY = 0, sumXY = 0;
			float minimum = 0, maximum = 0;
			int xr = 0, yr = 0;
			if (null != m_intensityImage && !m_patch.IsEmpty)
			{
				// Sums are taken relative to the reference position to keep their precision.
				yr = m_patch.YFirst;
				xr = m_patch.TransitionsAt(yr).XFirst;
				bool first = true;
				int y = 0, xStart = 0, xEnd = 0;
				PatchSequencer seq = new PatchSequencer(m_patch);
				while (seq.Next(ref y, ref xStart, ref xEnd))
				{
					double[,] values = new double[1, xEnd - xStart + 1];
					m_intensityImage.GetPixels(xStart, y, values);
					double dy = y - yr;
					for (int i = 0; i <= xEnd - xStart; i++)
					{
						double v = values[0, i], dx = xStart + i - xr;
						if (first || v < minimum) minimum = (float)v;
						if (first || v > maximum) maximum = (float)v;
						first = false;
						sum += v;
						sumSquared += v * v;
						sumX += v * dx;
						sumY += v * dy;
						sumXX += v * dx * dx;
						sumYY += v * dy * dy;
						sumXY += v * dx * dy;
					}
				}
				m_intensityImage.OnImageChange -= new ImageChangeEventHandler(OnIntensityImageChange);
				m_intensityImage.OnImageChange += new ImageChangeEventHandler(OnIntensityImageChange);
			}
			blobExtension.m_sumIntensity = (float)sum;
			blobExtension.m_sumIntensitySquared = (float)sumSquared;
			blobExtension.m_minIntensity = minimum;
			blobExtension.m_maxIntensity = maximum;
			blobExtension.m_meanIntensityX = 0.0F;
			blobExtension.m_meanIntensityY = 0.0F;
			blobExtension.m_minPrincipalMomentOfMass = 0.0F;
			blobExtension.m_maxPrincipalMomentOfMass = 0.0F;
			blobExtension.m_angleOfLongAxisOfMass = 0.0F;
			if (0 != sum)
			{
				double xMean = sumX / sum, yMean = sumY / sum;
				blobExtension.m_meanIntensityX = (float)(xMean + xr);
				blobExtension.m_meanIntensityY = (float)(yMean + yr);
				double vxx = sumXX / sum - xMean * xMean, vyy = sumYY / sum - yMean * yMean, vxy = sumXY / sum - xMean * yMean;
				// Principal moments are the eigenvalues of the covariance, as in CalculateMomentData.
				double half = (vxx - vyy) * 0.5, q = Math.Sqrt(half * half + vxy * vxy);
				blobExtension.m_minPrincipalMomentOfMass = (float)Math.Max(0, (vxx + vyy) * 0.5 - q);
				blobExtension.m_maxPrincipalMomentOfMass = (float)Math.Max(0, (vxx + vyy) * 0.5 + q);
				blobExtension.m_angleOfLongAxisOfMass = q == 0 ? 0 : (float)(Math.Atan2(vxy, half) * 0.5);
			}
			m_state |= BlobState.validIntensity;
		}

		/// <summary>
		/// Sets the blob's pixels in the image to value.
		/// </summary>
		public void Draw(Image image, float value)
		{
			int y = 0, xStart = 0, xEnd = 0;
			PatchSequencer seq = new PatchSequencer(m_patch);
			while (seq.Next(ref y, ref xStart, ref xEnd))
			{
				double[,] values = new double[1, xEnd - xStart + 1];
				for (int i = 0; i <= xEnd - xStart; i++) values[0, i] = value;
				image.SetPixels(xStart, y, values);
			}
		}

		void NeedIntensityData()
		{
			if((m_state & BlobState.validIntensity) == 0)
			{
				CalculateIntensityData();
			}
		}

		bool HasIntensityData()
		{
			return((m_state & BlobState.validIntensity) != 0);
		}

		void InvalidateIntensityData()
		{
			m_state &= ~BlobState.validIntensity;
			if(null != m_intensityImage) m_intensityImage.OnImageChange -=new ImageChangeEventHandler(OnIntensityImageChange);
		}

		/// <summary>
		/// The cached intensity values go stale when the image changes; the handler also removes
		/// itself, so it runs at most once.
		/// </summary>
		void OnIntensityImageChange(Image sender, ImageChangeEvents type)
		{
			m_state &= ~BlobState.validIntensity;
			if(null != m_intensityImage) m_intensityImage.OnImageChange -=new ImageChangeEventHandler(OnIntensityImageChange);
		}

		bool HasData(BlobState stateMask)
		{
			return((m_state & stateMask) != 0);
		}

		void CalculatedData(BlobState stateMask)
		{
			m_state |= stateMask;
		}

		void InvalidateData(BlobState stateMask)
		{
			// Clears only the bits in stateMask and keeps every other cached group.
			m_state = (BlobState)((int)m_state & (~(int)stateMask));
		}

		#region Calculators and Accessors for Blob-specific data

		/// <summary>
		/// Associated Blob "Holes"
		/// </summary>
		public Blobs Holes
		{
			get { return m_holes; }
		}

		public int HoleCount
		{
			get{ return(m_holes.Count); }
		}
        
		/// <summary>
		/// Width of the blob measured along the direction at the given angle, in radians, taken
		/// from each row's first and last transitions.
		/// </summary>
		public float get_Feret(float angle)
		{
			float sine = (float)Math.Sin(angle);
			// At axis-aligned angles this returns the cheaper extent properties.
			if (0 == sine)
			{
				return FeretX;
			}
					
			float cosine = (float)Math.Cos(angle);
			if (0 == cosine)
			{
				return FeretY;
			}
					
			// Flipping both components gives the same direction with a positive cosine, so the
			// projection keeps one orientation.
			if (0 > cosine)
			{
				cosine = -cosine;
				sine = -sine;
			}
					
			if (0 == this.m_patch.ChordCount)
			{
				return 0;
			}
					
			float maxProjection, minProjection;
					
			bool anyChords = false;
			minProjection = 0;
			maxProjection = 0;
			for (int i = 0; i < this.m_patch.YCount; ++i)
			{
				int y1 =  this.m_patch.YValues[i];
				PatchLine transitions = this.m_patch.TransitionsAtIndex(i);
				int xFirst = transitions.XFirst;
				float product0 = y1 * sine;
				float min = xFirst * cosine + product0;
				float max = transitions.XLast * cosine + product0;
				if(!anyChords || min < minProjection)
				{
					minProjection = min;
				}
				if(!anyChords || max > maxProjection)
				{
					maxProjection = max;
				}
				anyChords = true;
			}
					
			// Plus one counts the inclusive pixel at the far end, as in FeretX.
			return maxProjection - minProjection + 1;
		}

		[IndexerName("ContainsPoint")]
		public bool this[Point point]
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				int y = (int)Math.Floor(point.y);
			 	// Rows outside the patch's y range return false early, which also covers points
			 	// above or below the blob.
			 	if (y >= m_patch.YValues[0] &&
					y <= m_patch.YValues[m_patch.YCount - 1])
				{
					int x = (int)Math.Floor(point.x);
					// The x bounds check is used only when the extents are already cached, so a
					// lookup never sets off a spatial pass.
					if((m_state & BlobState.validSpatial) != 0)
					{
						if(x < MinimumX || x > MaximumX)
						{
							return false;
						}
					}					
					return m_patch[point];
				}
				return false;
			}
		}
			
		/// <summary>
		/// Every geometry value can change once holes are merged, so all cached data is dropped.
		/// </summary>
		public void FillHoles()
		{
			foreach(Blob hole in m_holes)
			{
				FillPatchHole(hole);
			}
			m_holes.Clear();
			m_state = BlobState.validNone;
		}

		public void FillHole(int index)
		{
			Blob hole = m_holes[index];
			FillPatchHole(hole);
			m_holes.RemoveAt(index);
			m_state = BlobState.validNone;
		}

		/// <summary>		
		/// Optional intensity information 
		/// </summary>
		public Image IntensityImage
		{
			get
			{
				return m_intensityImage;
			}
			set
			{
				// Setting the same image again keeps the cached intensity data.
				if ((object)value != (object)m_intensityImage)
				{
					// The handler is unhooked from the old image before the new one takes its place.
					InvalidateIntensityData();
					m_intensityImage = value; 
				}
			}
		}

		/// <summary>
		/// Standard deviation of intensities that compose the blob - requires the image to be
		/// associated with the blob.
		/// </summary>
		public float IntensityStandardDeviation
		{
			get
			{		  	
				// A zero-area blob returns 0 before any intensity work would divide by zero.
				if((m_state & BlobState.validArea) == 0)
				{
					CalculateSpatialData();
				}
			
				if (m_area == 0)
				{
					return 0;
				}
			
				if((m_state & BlobState.validIntensity) == 0)
				{
					CalculateIntensityData();
				}
										
				float mean = MeanIntensity;
				// Variance is computed as E[I^2] - E[I]^2; rounding can make it slightly negative,
				// and that case returns 0.
				float variance = m_blobExtension.m_sumIntensitySquared / m_area - mean * mean;
				if(variance > 0.0F)
				{
					return((float)Math.Sqrt(variance));
				}
				else
				{
					return(0.0F);
				}
			}
		}

		/// <summary>
		/// Returns the mean value of the intensity image over the blob.
		/// </summary>
		public float MeanIntensity
		{
			get
			{		  	
				if((m_state & BlobState.validArea) == 0)
				{
					CalculateSpatialData();
				}
			
				if (m_area == 0)
				{
					return 0;
				}
			
				if((m_state & BlobState.validIntensity) == 0)
				{
					CalculateIntensityData();
				}
			
				return m_blobExtension.m_sumIntensity / m_area;
			}
		}

		/// <summary>
		/// Returns the sum of the intensity values over the blob when the parent blob record
		/// includes an intensity image pointer.
		/// </summary>
		public float TotalIntensity
		{
			get
			{
				if((m_state & BlobState.validIntensity) == 0)
				{
					CalculateIntensityData();
				}
				return m_blobExtension.m_sumIntensity;
			}
		}

		/// <summary>
		/// Returns the maximum value of the intensity image over the blob.  
		/// </summary>
		public float MaximumIntensity
		{
			get
			{
				if((m_state & BlobState.validIntensity) == 0)
				{
					CalculateIntensityData();
				}
				return m_blobExtension.m_maxIntensity;
			}
		}

		/// <summary>
		/// Returns the minimum value of the intensity image over the blob.
		/// </summary>
		public float MinimumIntensity
		{
			get
			{
				if((m_state & BlobState.validIntensity) == 0)
				{
					CalculateIntensityData();
				}
				return m_blobExtension.m_minIntensity;
			}
		}
		
		/// <summary>
		/// Returns the angle of the major axis of the grey distribution relative to the X axis.
		/// This will be a value between -PI/2 and PI/2.
		/// </summary>
		public float AngleOfLongAxisOfMass
		{
			get
			{
				if((m_state & BlobState.validIntensity) == 0)
				{
					CalculateIntensityData();
				}
				BlobExtension blobExtension = this.m_blobExtension;
				float angle;
				// A total intensity of zero, such as a black region or no image, falls back to the
				// purely geometric axis.
				if(0 != blobExtension.m_sumIntensity)
				{
					angle = blobExtension.m_angleOfLongAxisOfMass;
				}
				else
				{
					if((m_state & BlobState.validMoment) == 0)
					{
						CalculateMomentData();
					}
					angle = m_blobExtension.m_angleOfLongAxis;
				}
				return angle;
			}
		}
		
		/// <summary>
		/// Returns the smallest second moment of the grey distribution.  
		/// </summary>
		public float MinorPrincipalSecondMomentMass
		{
			get
			{		
				if((m_state & BlobState.validIntensity) == 0)
				{
					CalculateIntensityData();
				}
				BlobExtension blobExtension = this.m_blobExtension;
				float secondMomentMass;
				if(0 != blobExtension.m_sumIntensity)
				{
					secondMomentMass = blobExtension.m_minPrincipalMomentOfMass;
				}
				else
				{
					if((m_state & BlobState.validMoment) == 0)
					{
						CalculateMomentData();
					}
					secondMomentMass = m_blobExtension.m_minPrincipalMoment;
				}
				return secondMomentMass;
			}
		}
				
		/// <summary>
		/// Returns the largest second moment of the grey distribution.		
		/// </summary>
		public float MajorPrincipalSecondMomentMass
		{
			get
			{			
				if((m_state & BlobState.validIntensity) == 0)
				{
					CalculateIntensityData();
				}
				BlobExtension blobExtension = this.m_blobExtension;
				float secondMomentMass;
				if(0 != blobExtension.m_sumIntensity)
				{
					secondMomentMass = blobExtension.m_maxPrincipalMomentOfMass;
				}
				else
				{
					if((m_state & BlobState.validMoment) == 0)
					{
						CalculateMomentData();
					}
					secondMomentMass = m_blobExtension.m_maxPrincipalMoment;
				}
				return secondMomentMass;
			}
		}

		/// <summary>
		///  Smallest second moment of the grey distribution.  
		/// </summary>
		public float MinorPrincipalSecondMoment
		{
			get
			{
				if((m_state & BlobState.validMoment) == 0)
				{
					CalculateMomentData();
				}
				return m_blobExtension.m_minPrincipalMoment;
			}
		}
			
		/// <summary>
		/// Returns the magnitude of the largest second moment of the grey distribution,
		/// require a blob to support grey data.
		///
		/// <seealso cref="Blob"/> 
		/// </summary>
		public float MajorPrincipalSecondMoment
		{
			get
			{
				if((m_state & BlobState.validMoment) == 0)
				{
					CalculateMomentData();
				}
				return m_blobExtension.m_maxPrincipalMoment;
			}
		}

		/// <summary>
		/// Horizontal edges - returns the Blob edge projection along the
		/// X-axis.
		/// </summary>
		public uint EdgeProjectionY
		{
			get
			{
				if((m_state & BlobState.validPerimeter) == 0)
				{
					CalculatePerimeterData();
				}
				return m_blobExtension.m_edgeProjectionY;
			}
		}

		/// <summary>
		/// Number of vertical edges - returns the Blob edge projection along the
		/// Y-axis  
		/// </summary>
		public  uint EdgeProjectionX 
		{
			get
			{
				// Each chord has two vertical edges; this count is the chord count itself, with no
				// perimeter pass.
				return (uint)m_patch.ChordCount;
			}
		}

		public int MaximumY
		{
			get
			{
				// Assumes YValues is sorted ascending and the patch is not empty; an empty patch
				// makes this index -1.
				return m_patch.YValues[m_patch.YCount - 1];
			}
		}
	
		public int MinimumY
		{
			get
			{
				return m_patch.YValues[0];
			}
		}
	
		/// <summary>
		/// Returns the maximum extent of the Blob along the X-axis.		
		/// This method will dynamically recompute if the Blob geometry is dirty
		///
		/// <seealso cref="Blob"/> 
		/// </summary>
		public int MaximumX
		{
			get
			{
				if((m_state & BlobState.validSpatial) == 0)
				{
					CalculateSpatialData();
				}
				return m_blobExtension.m_maxX;
			}
		}

		/// <summary>
		/// Returns the minimum extent of the Blob along the X-axis.
		/// This method will dynamically recompute if the Blob geometry is dirty		
		///
		/// <seealso cref="Blob"/> 
		/// </summary>
		public int MinimumX
		{
			get
			{
				if((m_state & BlobState.validSpatial) == 0)
				{
					CalculateSpatialData();
				}
				return m_blobExtension.m_minX;
			}
		}

		/// <summary>
		/// Returns the  extent over the Blob along the Y-axis.
		/// </summary>
		public uint FeretY
		{
			get
			{
				// Rows count inclusively: y from 2 to 4 gives 3.
				return (uint)(m_patch.YValues[m_patch.YCount - 1] - m_patch.YValues[0] + 1);
			}
		}
  
		/// <summary>
		/// Returns the maximum extent over the Blob along the X-axis.
		/// This method will dynamically recompute if the Blob geometry is dirty		
		///
		/// <seealso cref="Blob"/> 
		/// </summary>
		public uint FeretX
		{
			get
			{
				if((m_state & BlobState.validSpatial) == 0)
				{
					CalculateSpatialData();
				}
				BlobExtension blobExtension = this.m_blobExtension;
				return (uint)(1 - blobExtension.m_minX + blobExtension.m_maxX);
			}
		}

		/// <summary>
		/// Returns the feret diameter of the Blob along the 135 degree axis.
		/// </summary>
		public float FeretXY135
		{
			get
			{
				if((m_state & BlobState.validSpatial) == 0)
				{
					CalculateSpatialData();
				}
				BlobExtension blobExtension = this.m_blobExtension;
				
				// 0.7071 is 1/sqrt(2), which scales an x+y range to a distance along the diagonal;
				// plus one counts the inclusive end pixel.
				return (blobExtension.m_maxXplusY - blobExtension.m_minXplusY) * 0.707106769f + 1.0f;
			}
		}

		/// <summary>
		/// Returns the feret diameter  over the Blob along the 45 degree axis
		/// </summary>
		public float FeretXY45
		{
			get
			{
				if((m_state & BlobState.validSpatial) == 0)
				{
					CalculateSpatialData();
				}
				BlobExtension blobExtension = this.m_blobExtension;
				
				return (blobExtension.m_maxXminusY - blobExtension.m_minXminusY) * 0.707106769f + 1.0f; 
			}
		}
		/// <summary>
		/// Returns either the intensity weighted mass centre of the blob when the intensity data for the
		/// associated intensity image is valid, or the centre of area when the intensity 
		/// data are invalid. Units are pixels
		/// <seealso cref="Blob"/> 
		/// </summary>
		public Point CentreOfMass
		{
			get
			{
				if((m_state & BlobState.validIntensity) == 0)
				{
					CalculateIntensityData();
				}
				BlobExtension blobExtension = this.m_blobExtension;
				Point massCentre;
				if(0 != blobExtension.m_sumIntensity)
				{
					massCentre = new Point(blobExtension.m_meanIntensityX, blobExtension.m_meanIntensityY);
				}
				else
				{
					massCentre = CentreOfArea;
				}
				return massCentre;
			}
		}
				
		/// <summary>
		/// Returns the centre of area of the blob regardless of whether the blob relates to an
		/// intensity image.
		/// </summary>
		public Point CentreOfArea
		{
			get
			{
				if((m_state & BlobState.validMoment) == 0)
				{
					CalculateMomentData();
				}
				BlobExtension blobExtension = this.m_blobExtension;
				return new Point(blobExtension.m_meanX, blobExtension.m_meanY);
			}
		}

		public Point ReferencePosition
		{
			get
			{
				int y = this.m_patch.YFirst;
				return new Point(this.m_patch.TransitionsAt(y).XFirst, y);
			}
		}

		public float AngleOfLongAxis
		{
			get
			{
				if((m_state & BlobState.validMoment) == 0)
				{
					CalculateMomentData();
				}
				return m_blobExtension.m_angleOfLongAxis;
			}
		}

		/// <summary>
		/// Circularity measure - this is an inverted measure of the Blob shape
		/// that returns 1 for a circular object and less than 1 as the object becomes
		/// less circular - this method will recompute if the Blob polygonal 
		/// representation is invalid
		///
		/// <seealso cref="Blob"/> 
		/// </summary>
		public float Circularity
		{
			get
			{
				if((m_state & BlobState.validArea) == 0)
				{
					CalculateSpatialData();
				}
			
				if (m_area == 0)
				{
					return 0;
				}
			
				if((m_state & BlobState.validPerimeter) == 0)
				{
					CalculatePerimeterData();
				}
			
				float perimeter = m_blobExtension.m_perimeter;
				
				// 12.566 is 4*pi; 4*pi*A/P^2 is 1 for a perfect circle. An area of 0 returns
				// early, so an empty blob never divides by a zero perimeter.
				return (float)(m_area * 12.566370614359172 / (perimeter * perimeter));
			}
		}
	        
		/// <summary>
		/// Objects Perimeter - in pixel units if calibration is not set
		/// This method will dynamically recompute if the Blob geometry is dirty		
		///
		/// <seealso cref="Blob"/> 
		/// </summary>
		public float Perimeter
		{
			get
			{
				if((m_state & BlobState.validPerimeter) == 0)
				{
					CalculatePerimeterData();
				}
				return m_blobExtension.m_perimeter;
			}
		}
		 
		/// <summary>
		/// Objects area - in pixel units if calibration is not set
		/// This method will dynamically recompute if the Blob geometry is dirty		
		///
		/// <seealso cref="Blob"/> 
		/// </summary>
		public uint Area
		{
			get
			{
				if((m_state & BlobState.validArea) == 0)
				{
					CalculateSpatialData();
				}
				
				return  m_area;
			}
		}
	
		/// <summary>
		/// Returns TRUE if this objects Bounding Box (in pixel co-ordinates) touches the 
	 	/// Region of Interest boundary. Because an arbitrary polygonal bounding
	 	/// box is used to perform this check, the result may not precisely be
		/// correct. The edges of the supplied ROI will be ignored in this
	 	/// calculation.
		/// </summary>
		[return:MarshalAs(UnmanagedType.U1)]
		public  bool TouchesEdge(int sizeX, int sizeY)
		{
			// The blob counts as touching when any extent lies on the first or last row or column
			// of a sizeX by sizeY region.
			return ((MinimumX != 0)
					 	&& (MinimumY != 0) 	
						&& (MaximumX != (sizeX - 1))
						&& (MaximumY != (sizeY - 1))) ? false : true;  
		}

		#endregion
		
		#region Accessors Object data

		/// <summary>
		/// Patch - return the Patch object owned by this object
		/// </summary>
		public Patch Patch { get { return(m_patch); } }

		internal int ChordCount
		{
			get { return m_patch.ChordCount; }
		}
		internal void AddChord(int y, int xStart, int xEnd)
		{
			m_patch.AddChord(y, xStart, xEnd); 
			// A new chord can change any derived value, so every cached bit is cleared.
			m_state = BlobState.validNone;
		}
			
		private void PatchChanged() 
		{ 
			m_state = BlobState.validNone;
		}
		#endregion Accessors

		/// <summary>		
		/// Ensures that the blob extension object exists.
		///
		/// m_blobExtension can be null.		
		/// </summary>
		private void EnsureBlobExtension()
		{
			if(null == m_blobExtension) m_blobExtension = new BlobExtension();
		}
		
		/// <summary>		
		/// Generates a table of sqrt(N*N + 1) from N = 0 to 255. Index of table is N.		
		/// </summary>
		static bool s_root1PlusNSquaredTableInitialised = false;
		static float[] s_root1PlusNSquaredTable = new float[256];
		/// <summary>
		/// Must run before the perimeter helpers below, which read the table directly and do not
		/// call this method.
		/// </summary>
		static void EnsureRoot1PlusNSquared()
		{
			if(!s_root1PlusNSquaredTableInitialised)
			{
				for(int i = 0; i < 256; ++i)
				{
					float fi = i;
					float root1PlusNSquared = (float)Math.Sqrt(fi * fi + 1.0F);
					s_root1PlusNSquaredTable[i] = root1PlusNSquared;
				}
				s_root1PlusNSquaredTableInitialised = true;
			}
		}
		
		/// <summary>
		/// Lengths of 256 or more fall outside the table and are computed directly.
		/// </summary>
		static float Root1PlusNSquared(uint length)
		{
			if(length < 256)
			{
				return s_root1PlusNSquaredTable[length];
			}
			float flength = length;
			return (float)Math.Sqrt(flength * flength + 1.0F);
		}
				
		/// <summary>		
		/// Moves all accesses to rovarious fields in BlobExtension out of inner loop.
		/// 
		/// Update length of perimeter, number of horizontal edges and number of corners.
		/// </summary>
		unsafe void AccountForHorizontalEdge(int start, int end,  float *perimeter, uint *edgeProjectionY, uint *corners)
		{
			// two corners
			*corners += 2;
						
			// A step of length n in x across one row is a slanted edge of length sqrt(n*n+1); for
			// n=3 that is sqrt(10), about 3.162.
			uint length = (uint)(end-start);
			
			// add in the length of the hypotenuse oh the edge
			// This is equal to sqrt(length * length + 1);
			float root1PlusNSquared;
			if(length < 256)
			{
				// Use look-up table to avoid expensive sqrt calls
				root1PlusNSquared = s_root1PlusNSquaredTable[length];
			}
			else
			{
				// Do the sqrt
				float flength = length;
				root1PlusNSquared = (float)Math.Sqrt(flength * flength + 1.0F);
			}
			*perimeter += root1PlusNSquared;
			
			// update one horizontal edge and its length below ROI
			*edgeProjectionY += length;		
		}
					
		/// <summary>		
		/// Moves all accesses to rovarious fields in BlobExtension out of inner loop.
		/// </summary>
		unsafe void AccountForVerticalEdge(Dictionary<int, uint> verticalEdgeCounts, int x, float *perimeter)
		{
			// The indexer throws if x has no recorded count; the entry is removed afterwards so
			// each column's run is counted only once.
			uint length = verticalEdgeCounts[x];
		
			float root1PlusNSquared;
			if(length < 256)
			{
				// Use look-up table to avoid expensive sqrt calls
				root1PlusNSquared = s_root1PlusNSquaredTable[length];
			}
			else
			{
				// Do the sqrt
				float flength = length;
				root1PlusNSquared = (float)Math.Sqrt(flength * flength + 1.0F);
			}
			*perimeter += root1PlusNSquared;
		
			verticalEdgeCounts.Remove(x);
		}
				
		/// <summary>		
		/// Copies a hole into this blob.
		/// </summary>
		/// <param name="hole">
		/// The hole to copy.
		/// </param>
		private void FillPatchHole(Blob hole)
		{
			for (int i = 0; i < hole.m_patch.YCount; ++i)
			{
				int y = hole.m_patch.YValues[i];
				PatchLine holeTransitions = hole.m_patch.TransitionsAtIndex(i);
				// Matching is by y value; each hole row is merged into the blob's transitions for
				// that same row.
				this.m_patch.TransitionsAt(y).FillHoles(holeTransitions);
			}
		}

	}
}
