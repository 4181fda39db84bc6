using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// Image storage: the native object, sizes, pixel access, regions of interest and serialisation.
	/// Pixels lie X fastest, then Y, Z, T and B, as in a [B,T,Z,Y,X] array.
	/// </summary>
	public partial class Image
	{
		// Region of interest in pixel coordinates; a null origin means none. A mask from
		// SetROIFromImage (one byte per pixel of the ROI's cuboid) limits it further.
		private int[] m_roiOrigin;
		private int[] m_roiSize;
		private byte[] m_roiMask;

		private unsafe void CreateCOMObject()
		{
			ATL.CIOImage* pImage = ATL.CIOImage.New();
			CIOImageWrapper* pWrapper = (CIOImageWrapper*)Marshal.AllocHGlobal(sizeof(CIOImageWrapper));
			*pWrapper = new CIOImageWrapper(this, pImage);
			m_pObject = pWrapper;
			pImage->_pIOImageWrapper = m_pObject;
		}

		/// <summary>
		/// Omitted axes have size 1; without a pixel type the pixels are Pixel1Byte.
		/// </summary>
		public void Create(int sizeX) { Create(sizeX, 1, 1, 1, 1); }
		public void Create(int sizeX, int sizeY) { Create(sizeX, sizeY, 1, 1, 1); }
		public void Create(int sizeX, int sizeY, int sizeZ) { Create(sizeX, sizeY, sizeZ, 1, 1); }
		public void Create(int sizeX, int sizeY, int sizeZ, int sizeT) { Create(sizeX, sizeY, sizeZ, sizeT, 1); }
		public void Create(int sizeX, int sizeY, int sizeZ, int sizeT, int sizeB) { Create(sizeX, sizeY, sizeZ, sizeT, sizeB, PixelTypes.Pixel1Byte); }

		/// <summary>
		/// (Re)allocates zero-filled pixels and clears the region of interest.
		/// </summary>
		public unsafe void Create(int sizeX, int sizeY, int sizeZ, int sizeT, int sizeB, PixelTypes pixelType)
		{
			m_pObject->m_pIOImage->Allocate(sizeX, sizeY, sizeZ, sizeT, sizeB, (int)pixelType, PixelSize(pixelType));
			SetROINone();
			UpdateLastChangedAt();
			NotifyImageChange((int)ImageChangeEvents.SizeChanged);
		}

		public unsafe bool IsCreated
		{
			get { return m_pObject != null && m_pObject->m_pIOImage != null && m_pObject->m_pIOImage->m_pixelType != 0; }
		}

		public unsafe PixelTypes PixelType
		{
			get { return IsCreated ? (PixelTypes)m_pObject->m_pIOImage->m_pixelType : PixelTypes.None; }
		}

		/// <summary>
		/// Size along an axis; 0 while the image is not created.
		/// </summary>
		[IndexerName("Size")]
		public unsafe int this[Axes axis]
		{
			get
			{
				if (axis < Axes.X || axis > Axes.B)
					throw new ArgumentException();
				return IsCreated ? m_pObject->m_pIOImage->m_size[(int)axis] : 0;
			}
		}

		[IndexerName("Size")]
		public double this[int x, int y]
		{
			get { return get_Pixel(x, y); }
		}

		[IndexerName("Size")]
		public double this[int x, int y, int z, int t, int b]
		{
			get { return get_Pixel(x, y, z, t, b); }
		}

		[IndexerName("Size")]
		public double this[Point position]
		{
			get { return get_Pixel(position); }
		}

		/// <summary>
		/// Coordinates are truncated toward zero; a position outside the image throws.
		/// </summary>
		public double get_Pixel(Point position)
		{
			return GetAt(IndexOf(position));
		}

		public void set_Pixel(Point position, double v)
		{
			SetAt(IndexOf(position), v);
		}

		private long IndexOf(Point position)
		{
			long i = IndexIn(Extent(), (int)position.x, (int)position.y, (int)position.z, (int)position.t, (int)position.b);
			if (i < 0)
				throw new ArgumentOutOfRangeException("position");
			return i;
		}

		/// <summary>
		/// Copies between the image and an array (direction 0 reads, 1 writes) whose rank picks the
		/// trailing axes of [B,T,Z,Y,X] from (x,y,z,t,b), skipping what lies outside; values convert
		/// to the receiving type (integers rounded and clamped). The region of interest is not used.
		/// </summary>
		public unsafe void GetSetPixels(int x, int y, int z, int t, int b, Array a, int direction)
		{
			PixelTypes arrayType = ElementPixelType(a.GetType().GetElementType());
			int[] e = Extent();
			int[] n = { 1, 1, 1, 1, 1 };
			for (int r = 0; r < a.Rank; r++)
				n[a.Rank - 1 - r] = a.GetLength(r);
			int x0 = Math.Max(0, -x), x1 = Math.Min(n[0], e[0] - x);
			PixelTypes type = PixelType;
			int size = type == PixelTypes.None ? 0 : PixelSize(type);
			GCHandle handle = GCHandle.Alloc(a, GCHandleType.Pinned);
			try
			{
				byte* ap = (byte*)handle.AddrOfPinnedObject();
				byte* p = Pixels;
				for (int bb = 0; bb < n[4]; bb++)
					for (int tt = 0; tt < n[3]; tt++)
						for (int zz = 0; zz < n[2]; zz++)
							for (int yy = 0; yy < n[1]; yy++)
							{
								long pi = x1 > x0 ? IndexIn(e, x + x0, y + yy, z + zz, t + tt, b + bb) : -1;
								if (pi < 0)
									continue;
								long ai = (((bb * (long)n[3] + tt) * n[2] + zz) * n[1] + yy) * n[0] + x0;
								if (arrayType == type)
								{
									long bytes = (long)(x1 - x0) * size;
									if (direction == 0)
										Buffer.MemoryCopy(p + pi * size, ap + ai * size, bytes, bytes);
									else
										Buffer.MemoryCopy(ap + ai * size, p + pi * size, bytes, bytes);
									continue;
								}
								for (int xx = x0; xx < x1; xx++, pi++, ai++)
								{
									if (direction == 0)
										Write(ap, ai, arrayType, Read(p, pi, type), true);
									else
										Write(p, pi, type, Read(ap, ai, arrayType), true);
								}
							}
			}
			finally
			{
				handle.Free();
			}
			if (direction != 0)
				UpdateLastChangedAt();
		}

		/// <summary>
		/// Sets a cuboid region of interest; a size of 0 extends to the end of that axis.
		/// </summary>
		public void SetROICuboid(Point origin, int sizeX, int sizeY, int sizeZ, int sizeT, int sizeB)
		{
			m_roiOrigin = new int[] { (int)origin.x, (int)origin.y, (int)origin.z, (int)origin.t, (int)origin.b };
			m_roiSize = new int[] { sizeX, sizeY, sizeZ, sizeT, sizeB };
			m_roiMask = null;
		}

		/// <summary>
		/// The region of interest becomes the mask's non-zero pixels, placed at origin; the mask's
		/// current contents are taken, so later changes to it do not move the region.
		/// </summary>
		public void SetROIFromImage(Point origin, Image mask)
		{
			int[] e = mask.Extent();
			SetROICuboid(origin, e[0], e[1], e[2], e[3], e[4]);
			byte[] bits = new byte[mask.Count];
			for (long i = 0; i < bits.Length; i++)
				bits[i] = (byte)(mask.GetAt(i) != 0 ? 1 : 0);
			m_roiMask = bits;
		}

		public void SetROINone()
		{
			m_roiOrigin = null;
			m_roiSize = null;
			m_roiMask = null;
		}

		/// <summary>
		/// Calls visit(index, x, y, z, t, b) for each pixel of the region of interest (every pixel
		/// when none is set); withMask also leaves out pixels outside a mask region.
		/// </summary>
		private void ForEachPixel(bool withMask, Action<long, int, int, int, int, int> visit)
		{
			int[] e = Extent();
			int[] lo = new int[5], hi = (int[])e.Clone();
			if (m_roiOrigin != null)
				for (int k = 0; k < 5; k++)
				{
					lo[k] = Math.Max(0, m_roiOrigin[k]);
					hi[k] = m_roiSize[k] == 0 ? e[k] : Math.Min(e[k], m_roiOrigin[k] + m_roiSize[k]);
				}
			byte[] mask = withMask ? m_roiMask : null;
			for (int b = lo[4]; b < hi[4]; b++)
				for (int t = lo[3]; t < hi[3]; t++)
					for (int z = lo[2]; z < hi[2]; z++)
						for (int y = lo[1]; y < hi[1]; y++)
						{
							long i = IndexIn(e, lo[0], y, z, t, b);
							for (int x = lo[0]; x < hi[0]; x++, i++)
							{
								if (mask != null && mask[IndexIn(m_roiSize, x - m_roiOrigin[0], y - m_roiOrigin[1], z - m_roiOrigin[2], t - m_roiOrigin[3], b - m_roiOrigin[4])] == 0)
									continue;
								visit(i, x, y, z, t, b);
							}
						}
		}

		private int[] Extent()
		{
			return new int[] { this[Axes.X], this[Axes.Y], this[Axes.Z], this[Axes.T], this[Axes.B] };
		}

		private long Count
		{
			get { return (long)SizeX * SizeY * SizeZ * SizeT * SizeB; }
		}

		/// <summary>
		/// Index of (x,y,z,t,b) in pixels laid out with extent e, or -1 when outside it.
		/// </summary>
		private static long IndexIn(int[] e, int x, int y, int z, int t, int b)
		{
			if ((uint)x >= (uint)e[0] || (uint)y >= (uint)e[1] || (uint)z >= (uint)e[2] || (uint)t >= (uint)e[3] || (uint)b >= (uint)e[4])
				return -1;
			return (((b * (long)e[3] + t) * e[2] + z) * e[1] + y) * e[0] + x;
		}

		private unsafe byte* Pixels
		{
			get { return IsCreated ? m_pObject->m_pIOImage->m_pixels : null; }
		}

		private unsafe double GetAt(long i)
		{
			ATL.CIOImage* pImage = m_pObject->m_pIOImage;
			return Read(pImage->m_pixels, i, (PixelTypes)pImage->m_pixelType);
		}

		private unsafe void SetAt(long i, double v)
		{
			ATL.CIOImage* pImage = m_pObject->m_pIOImage;
			Write(pImage->m_pixels, i, (PixelTypes)pImage->m_pixelType, v, false);
		}

		private double[] ReadAll()
		{
			double[] v = new double[Count];
			for (long i = 0; i < v.Length; i++)
				v[i] = GetAt(i);
			return v;
		}

		/// <summary>
		/// Plane (z, t, b) as a [Y,X] array.
		/// </summary>
		internal double[,] Plane(int z, int t, int b)
		{
			double[,] plane = new double[SizeY, SizeX];
			GetSetPixels(0, 0, z, t, b, plane, 0);
			return plane;
		}

		private static int PixelSize(PixelTypes type)
		{
			switch (type)
			{
				case PixelTypes.PixelBoolean:
				case PixelTypes.Pixel1Byte:
					return 1;
				case PixelTypes.Pixel2Byte:
					return 2;
				case PixelTypes.PixelFloat:
					return 4;
				case PixelTypes.PixelDouble:
					return 8;
			}
			throw new ArgumentException("pixel type " + type + " is not stored");
		}

		private static PixelTypes ElementPixelType(Type t)
		{
			switch (Type.GetTypeCode(t))
			{
				case TypeCode.Byte: return PixelTypes.Pixel1Byte;
				case TypeCode.UInt16: return PixelTypes.Pixel2Byte;
				case TypeCode.Single: return PixelTypes.PixelFloat;
				case TypeCode.Double: return PixelTypes.PixelDouble;
			}
			throw new ArgumentException("arrays of " + t + " are not supported");
		}

		private static unsafe double Read(byte* p, long i, PixelTypes type)
		{
			switch (type)
			{
				case PixelTypes.PixelBoolean:
				case PixelTypes.Pixel1Byte: return p[i];
				case PixelTypes.Pixel2Byte: return ((ushort*)p)[i];
				case PixelTypes.PixelFloat: return ((float*)p)[i];
				case PixelTypes.PixelDouble: return ((double*)p)[i];
			}
			throw new ArgumentException();
		}

		/// <summary>
		/// Stores v as the type: boolean as v != 0, integers clamped (NaN low) and rounded half away
		/// from zero, or for computed results truncated like a C cast (65535 / 4 stays 16383).
		/// </summary>
		private static unsafe void Write(byte* p, long i, PixelTypes type, double v, bool round)
		{
			switch (type)
			{
				case PixelTypes.PixelBoolean: p[i] = (byte)(v != 0 ? 1 : 0); return;
				case PixelTypes.Pixel1Byte: p[i] = (byte)Whole(v, byte.MinValue, byte.MaxValue, round); return;
				case PixelTypes.Pixel2Byte: ((ushort*)p)[i] = (ushort)Whole(v, ushort.MinValue, ushort.MaxValue, round); return;
				case PixelTypes.PixelFloat: ((float*)p)[i] = (float)v; return;
				case PixelTypes.PixelDouble: ((double*)p)[i] = v; return;
			}
			throw new ArgumentException();
		}

		private static double Whole(double v, double lo, double hi, bool round)
		{
			v = round ? Math.Round(v, MidpointRounding.AwayFromZero) : Math.Truncate(v);
			return v > hi ? hi : v >= lo ? v : lo;
		}

		/// <summary>
		/// Deserialises what GetObjectData wrote: pixel type, sizes and the raw pixel bytes.
		/// </summary>
		protected unsafe Image(SerializationInfo info, StreamingContext context)
		{
			CreateCOMObject();
			PixelTypes type = (PixelTypes)info.GetInt32("PixelType");
			if (type == PixelTypes.None)
				return;
			int[] e = (int[])info.GetValue("Sizes", typeof(int[]));
			Create(e[0], e[1], e[2], e[3], e[4], type);
			byte[] data = (byte[])info.GetValue("Pixels", typeof(byte[]));
			Marshal.Copy(data, 0, (IntPtr)Pixels, data.Length);
		}

		public virtual unsafe void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("PixelType", (int)PixelType);
			if (!IsCreated)
				return;
			info.AddValue("Sizes", Extent());
			byte[] data = new byte[Count * PixelSize(PixelType)];
			Marshal.Copy((IntPtr)Pixels, data, 0, data.Length);
			info.AddValue("Pixels", data);
		}
	}
}
