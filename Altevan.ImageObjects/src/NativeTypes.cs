using System.Runtime.InteropServices;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Dawn.Tests")]

/// <summary>
/// COM interfaces of the library's native objects; each sits embedded in its object, so only its address is used.
/// </summary>
public struct IIOImage { }
public struct IIOHistogram { }
public struct IIOStructuringElement { }
public struct IIOColorStatistics { }
public struct IIOPoint { }
public struct IIOVector { }

/// <summary>
/// Native objects that the helpers in Module1 reach only through pointers and offsets.
/// </summary>
public struct DIOImage { }
public struct DIOSESeq { }
public struct CBaseServer { }
public struct Syn_Histogram { }
public struct Syn_Point { }
/// <summary>
/// Native line of pixels: its buffer in unmanaged memory, freed by Module1.dwt.
/// </summary>
public unsafe struct Syn_LineOfPixels
{
	public void* m_pData;
}
public struct Syn_LineOfPixelsWithMaths { }
public struct Syn_LineOfLongs { }
/// <summary>
/// Native structuring element sequence: for each of its kernels, the hit and miss vectors.
/// </summary>
public unsafe struct Syn_StructuringElement
{
	public Syn_VectorList* m_hits;
	public Syn_VectorList* m_misses;
}

/// <summary>
/// Native 5D vector, the counterpart of Altevan.ImageObjects.Vector.
/// </summary>
public struct Syn_Vector
{
	public float m_x;
	public float m_y;
	public float m_z;
	public float m_t;
	public float m_b;

	/// <summary>
	/// Sets all five components to zero.
	/// </summary>
	public void Init()
	{
		m_x = m_y = m_z = m_t = m_b = 0;
	}
}

/// <summary>
/// Native line of floats: size elements in each of lines lines, zero-filled, held in unmanaged memory.
/// </summary>
public unsafe struct Syn_LineOfFloats
{
	private float* m_pData;
	private int m_count;

	public Syn_LineOfFloats(int size, int lines)
	{
		m_count = size * lines;
		m_pData = (float*)Marshal.AllocHGlobal(m_count * sizeof(float));
		for (int i = 0; i < m_count; ++i)
			m_pData[i] = 0;
	}

	public float* ElementPtr(int i)
	{
		return m_pData + i;
	}
}

namespace ATL
{
	/// <summary>
	/// Native colour-statistics object: its IIOColorStatistics interface lies at offset 4, its reference count at offset 8.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 12)]
	public struct re { }
}

namespace std
{
	/// <summary>
	/// vector of doubles (32-bit layout: first, last and end pointers at offsets 4, 8 and 12).
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 16)]
	public struct ael { }

	/// <summary>
	/// vector of ael, same layout with 16-byte elements.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 16)]
	public struct aem { }
}
