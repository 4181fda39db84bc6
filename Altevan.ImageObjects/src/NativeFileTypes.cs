using System;
using System.Runtime.InteropServices;

/// <summary>
/// Pixel type and the five axis sizes of an image file, as File.EnsureFileValuesCurrent last read them.
/// </summary>
public unsafe struct CIOFileValues
{
	public int m_PixelType;
	public fixed int m_SizeValue[5];
}

/// <summary>
/// Native numbering of the image file types.
/// </summary>
public struct DIOFileType
{
	public enum eFileTypes
	{
		Bmp = 1,
		Png,
		Jpeg,
		Tiff,
		Gif
	}
}

/// <summary>
/// The image file interface: for each file type it handles, in eFileTypes order, the count of compression types.
/// </summary>
public unsafe struct Syn_ImageFileInterface
{
	public int m_count;
	public fixed uint m_compressionTypeCounts[5];
}

/// <summary>
/// Native hit-or-miss selector, the counterpart of HitOrMissTypes.
/// </summary>
public enum Syn_HitOrMiss
{
	Miss,
	Hit
}

/// <summary>
/// Growable list of native vectors in unmanaged memory.
/// </summary>
public unsafe struct Syn_VectorList
{
	private Syn_Vector* m_items;
	private int m_count;
	private int m_capacity;

	public int Count()
	{
		return m_count;
	}

	public Syn_Vector* ElementPtr(int i)
	{
		return m_items + i;
	}

	public void Add(Syn_Vector v)
	{
		if (m_count == m_capacity)
		{
			m_capacity = Math.Max(4, m_capacity * 2);
			IntPtr size = (IntPtr)(m_capacity * sizeof(Syn_Vector));
			m_items = (Syn_Vector*)(m_items == null ? Marshal.AllocHGlobal(size) : Marshal.ReAllocHGlobal((IntPtr)m_items, size));
		}
		m_items[m_count++] = v;
	}

	public void Clear()
	{
		m_count = 0;
	}

	public void Free()
	{
		if (m_items != null)
			Marshal.FreeHGlobal((IntPtr)m_items);
		m_items = null;
		m_count = m_capacity = 0;
	}

	/// <summary>
	/// Widens min and max to cover every vector; while *initialise is non-zero the first vector seeds them and clears it.
	/// </summary>
	public void GetExtent(Syn_Vector* min, Syn_Vector* max, int* initialise)
	{
		for (int i = 0; i < m_count; ++i)
		{
			Syn_Vector v = m_items[i];
			if (*initialise != 0)
			{
				*min = v;
				*max = v;
				*initialise = 0;
				continue;
			}
			min->m_x = Math.Min(min->m_x, v.m_x); max->m_x = Math.Max(max->m_x, v.m_x);
			min->m_y = Math.Min(min->m_y, v.m_y); max->m_y = Math.Max(max->m_y, v.m_y);
			min->m_z = Math.Min(min->m_z, v.m_z); max->m_z = Math.Max(max->m_z, v.m_z);
			min->m_t = Math.Min(min->m_t, v.m_t); max->m_t = Math.Max(max->m_t, v.m_t);
			min->m_b = Math.Min(min->m_b, v.m_b); max->m_b = Math.Max(max->m_b, v.m_b);
		}
	}
}

namespace ATL
{
	/// <summary>
	/// Native structuring element: its COM interface first, a reference count, then the hit and miss vectors.
	/// </summary>
	public unsafe struct DIOStructuringElement
	{
		public IIOStructuringElement _IIOStructuringElement;
		public int m_refCount;
		public Syn_VectorList m_hits;
		public Syn_VectorList m_misses;

		/// <summary>
		/// Takes the hits and misses of one kernel of the native sequence.
		/// </summary>
		public void SetFromStructuringElement(Syn_StructuringElement* ses, int kernel)
		{
			m_hits.Clear();
			m_misses.Clear();
			for (int i = 0; i < ses->m_hits[kernel].Count(); ++i)
				m_hits.Add(*ses->m_hits[kernel].ElementPtr(i));
			for (int i = 0; i < ses->m_misses[kernel].Count(); ++i)
				m_misses.Add(*ses->m_misses[kernel].ElementPtr(i));
		}
	}

	/// <summary>
	/// Native histogram: its COM interface first, a reference count, then the bin counts.
	/// </summary>
	public unsafe struct DIOHistogram
	{
		public IIOHistogram _IIOHistogram;
		public int m_refCount;
		public int m_binCount;
		public int* m_bins;
	}
}

internal partial class Module1
{
	/// <summary>
	/// Count of compression types of the file type at the 0-based index; 0 for an index the interface does not have.
	/// </summary>
	internal static unsafe uint dxw(Syn_ImageFileInterface* self, uint index)
	{
		if (index >= (uint)self->m_count)
			return 0;
		return self->m_compressionTypeCounts[index];
	}
}
