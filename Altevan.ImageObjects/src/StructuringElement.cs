using System;
using System.Runtime.InteropServices;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// A hit-or-miss structuring element: hit and miss vectors held in a native DIOStructuringElement.
	/// </summary>
	public partial class StructuringElement
	{
		public unsafe StructuringElement()
		{
			m_pObject = (ATL.DIOStructuringElement*)Marshal.AllocHGlobal(sizeof(ATL.DIOStructuringElement));
			*m_pObject = new ATL.DIOStructuringElement();
			m_pObject->m_refCount = 1;
		}

		/// <summary>
		/// Wraps an existing native element, whose interface is the start of the object, and holds a reference to it.
		/// </summary>
		internal unsafe StructuringElement(IDispatch* existing)
		{
			m_pObject = (ATL.DIOStructuringElement*)existing;
			++m_pObject->m_refCount;
		}

		private unsafe Syn_VectorList* List(Syn_HitOrMiss which)
		{
			return which == Syn_HitOrMiss.Hit ? &m_pObject->m_hits : &m_pObject->m_misses;
		}

		/// <summary>
		/// Replaces the hits and misses with copies of the source's.
		/// </summary>
		public void Copy(StructuringElement source)
		{
			Vectors hits = new Vectors(), misses = new Vectors();
			source.GetVectors(Syn_HitOrMiss.Hit, hits);
			source.GetVectors(Syn_HitOrMiss.Miss, misses);
			SetVectors(Syn_HitOrMiss.Hit, hits);
			SetVectors(Syn_HitOrMiss.Miss, misses);
		}

		/// <summary>
		/// Reflects the element through its origin: every vector is negated.
		/// </summary>
		public unsafe void Reflect()
		{
			foreach (Syn_HitOrMiss which in new Syn_HitOrMiss[] { Syn_HitOrMiss.Hit, Syn_HitOrMiss.Miss })
			{
				Syn_VectorList* list = List(which);
				for (int i = 0; i < list->Count(); ++i)
				{
					Syn_Vector* v = list->ElementPtr(i);
					v->m_x = -v->m_x; v->m_y = -v->m_y; v->m_z = -v->m_z; v->m_t = -v->m_t; v->m_b = -v->m_b;
				}
			}
		}

		/// <summary>
		/// The dual element, matching the complement: hits and misses change places.
		/// </summary>
		public unsafe void Dual()
		{
			Syn_VectorList hits = m_pObject->m_hits;
			m_pObject->m_hits = m_pObject->m_misses;
			m_pObject->m_misses = hits;
		}

		/// <summary>
		/// The hits or misses become the non-zero pixels of the source, as offsets from its centre (size / 2 on each axis).
		/// </summary>
		internal unsafe void SetVectors(Syn_HitOrMiss which, Image source)
		{
			Syn_VectorList* list = List(which);
			list->Clear();
			int sx = source.SizeX, sy = source.SizeY, sz = source.SizeZ, st = source.SizeT, sb = source.SizeB;
			for (int b = 0; b < sb; ++b)
				for (int t = 0; t < st; ++t)
					for (int z = 0; z < sz; ++z)
						for (int y = 0; y < sy; ++y)
							for (int x = 0; x < sx; ++x)
							{
								if (source.get_Pixel(x, y, z, t, b) == 0)
									continue;
								Syn_Vector v = new Syn_Vector();
								v.m_x = x - sx / 2; v.m_y = y - sy / 2; v.m_z = z - sz / 2; v.m_t = t - st / 2; v.m_b = b - sb / 2;
								list->Add(v);
							}
		}

		internal unsafe void SetVectors(Syn_HitOrMiss which, Vectors source)
		{
			Syn_VectorList* list = List(which);
			list->Clear();
			foreach (Vector vector in source)
			{
				Syn_Vector v;
				vector.CopyToVector(&v);
				list->Add(v);
			}
		}

		/// <summary>
		/// Replaces the contents of vectors with the hits or misses.
		/// </summary>
		internal unsafe void GetVectors(Syn_HitOrMiss which, Vectors vectors)
		{
			Syn_VectorList* list = List(which);
			vectors.Clear();
			for (int i = 0; i < list->Count(); ++i)
			{
				Vector v = new Vector();
				v.SetFromVector(list->ElementPtr(i));
				vectors.Add(v);
			}
		}

		/// <summary>
		/// Drops this reference; the last one frees the native element.
		/// </summary>
		protected virtual unsafe void Dispose(bool disposing)
		{
			if (m_pObject != null && --m_pObject->m_refCount == 0)
			{
				m_pObject->m_hits.Free();
				m_pObject->m_misses.Free();
				Marshal.FreeHGlobal((IntPtr)m_pObject);
			}
			m_pObject = null;
		}
	}

	public partial class StructuringElementSequence
	{
		/// <summary>
		/// The largest (maximum true) or smallest component-wise extent over all hits and misses; zero when there are none.
		/// </summary>
		internal unsafe Vector GetMinMaxVector(bool maximum)
		{
			Syn_Vector min = new Syn_Vector(), max = new Syn_Vector();
			int initialise = 1;
			foreach (StructuringElement se in this)
				se.GetExtent(&min, &max, &initialise);
			Vector v = new Vector();
			v.SetFromVector(maximum ? &max : &min);
			return v;
		}
	}

	/// <summary>
	/// Bin counts held in a native DIOHistogram.
	/// </summary>
	public partial class Histogram
	{
		/// <summary>
		/// Wraps an existing native histogram, whose interface is the start of the object, and holds a reference to it.
		/// </summary>
		internal unsafe Histogram(IDispatch* existing)
		{
			m_pObject = (ATL.DIOHistogram*)existing;
			++m_pObject->m_refCount;
		}

		private unsafe int* Bin(int index)
		{
			if (index < 0 || index >= m_pObject->m_binCount)
				throw new ArgumentOutOfRangeException("index");
			return m_pObject->m_bins + index;
		}

		public unsafe int get_Count(int index)
		{
			return *Bin(index);
		}

		public unsafe void set_Count(int index, int value)
		{
			*Bin(index) = value;
		}

		/// <summary>
		/// Drops this reference; the last one frees the native histogram and its bins.
		/// </summary>
		protected virtual unsafe void Dispose(bool disposing)
		{
			if (m_pObject != null && --m_pObject->m_refCount == 0)
			{
				if (m_pObject->m_bins != null)
					Marshal.FreeHGlobal((IntPtr)m_pObject->m_bins);
				Marshal.FreeHGlobal((IntPtr)m_pObject);
			}
			m_pObject = null;
		}
	}
}
