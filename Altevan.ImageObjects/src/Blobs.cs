using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// List of blobs, can summarise blobs in various ways
	/// </summary>
	[Serializable]
	public class Blobs : List<Blob>
	{
		#region Constructors, etc.
		/// <summary>
		/// Constructor
		/// </summary>
		public Blobs()
		{
		}
		#endregion

		/// <summary>
		/// Adds the 8-connected regions above threshold in the first plane, with the 4-connected
		/// background they enclose as holes and the image as intensity image. Rows are runs over
		/// x = -1..sizeX, padded with background so that the outer background is one region.
		/// </summary>
		public void Analyse(Image image, double threshold)
		{
			int sizeX = image.SizeX, sizeY = image.SizeY;
			BlobPointer background = new BlobPointer(this);
			double[,] row = new double[1, sizeX];
			// Runs of the previous and the current row: start, end (exclusive) and region; even
			// runs are background, odd runs foreground.
			List<int> prevStart = new List<int> { -1 }, prevEnd = new List<int> { sizeX + 1 };
			List<BlobPointer> prevOwner = new List<BlobPointer> { background };
			List<int> start = new List<int>(), end = new List<int>();
			List<BlobPointer> owner = new List<BlobPointer>();
			for (int y = 0; y <= sizeY; y++)
			{
				start.Clear(); end.Clear(); owner.Clear();
				start.Add(-1);
				if (y < sizeY)
				{
					image.GetPixels(0, y, row);
					for (int x = 0; x < sizeX; x++)
					{
						if ((row[0, x] > threshold) != ((start.Count & 1) == 0))
						{
							end.Add(x);
							start.Add(x);
						}
					}
					if ((start.Count & 1) == 0)
					{
						end.Add(sizeX);
						start.Add(sizeX);
					}
				}
				end.Add(sizeX + 1);

				int j0 = 0;
				for (int k = 0; k < start.Count; k++)
				{
					int s = start[k], e = end[k];
					bool foreground = (k & 1) == 1;
					while (prevEnd[j0] < s) j0++;
					BlobPointer region = null;
					for (int j = j0; j < prevStart.Count && prevStart[j] <= e; j++)
					{
						// Foreground touches diagonally too; background only along an edge.
						if ((j & 1) != (k & 1)) continue;
						if (!foreground && (prevStart[j] == e || prevEnd[j] == s)) continue;
						BlobPointer other = prevOwner[j].BlobPtr;
						if (region == null) region = other;
						else if (other != region) region = BlobPointer.Merge(region, other);
					}
					if (region == null)
					{
						// A new region lies inside the region above its first pixel.
						int j = j0;
						while (prevEnd[j] <= s) j++;
						region = new BlobPointer(prevOwner[j].BlobPtr);
					}
					owner.Add(region);
					if (y < sizeY && Math.Max(s, 0) < Math.Min(e, sizeX))
					{
						region.BlobPtr.AddChord(y, Math.Max(s, 0), Math.Min(e, sizeX) - 1);
					}
				}
				List<int> swap = prevStart; prevStart = start; start = swap;
				swap = prevEnd; prevEnd = end; end = swap;
				List<BlobPointer> swapOwner = prevOwner; prevOwner = owner; owner = swapOwner;
			}
			foreach (Blob blob in this) blob.IntensityImage = image;
		}

		#region Summary Methods
		/// <summary>
		/// Total perimeter of all blobs
		/// </summary>
		public float TotalPerimeter
		{
            // An empty list gives zero.
            get
            {
                float perimeter = 0;
                foreach (Blob blob in this)
                {
                    perimeter += blob.Perimeter;
                }
                return perimeter;
            }
		}

		/// <summary>
		/// Total projection of all blobs
		/// </summary>
		public uint TotalEdgeProjectionY
		{
            get
            {
                uint edgeProjection = 0;
                foreach (Blob blob in this)
                {
                    edgeProjection += blob.EdgeProjectionY;
                }
                return edgeProjection;
            }
		}

		/// <summary>
		/// Total X projection of all blobs
		/// </summary>
		public uint TotalEdgeProjectionX
		{
            get
            {
                uint edgeProjection = 0;
                foreach (Blob blob in this)
                {
                    edgeProjection += blob.EdgeProjectionX;
                }
                return edgeProjection;
            }
		}

		/// <summary>
		/// Total area of all blobs summed together
		/// </summary>
		public uint TotalArea
		{
            get
            {
                uint area = 0;
                foreach (Blob blob in this)
                {
                    // The total is an unsigned sum and wraps around without an error if it goes
                    // past uint.MaxValue.
                    area += blob.Area;
                }
                return area;
            }
		}
		#endregion
	}
}
