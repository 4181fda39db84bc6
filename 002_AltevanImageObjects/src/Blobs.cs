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
