// Stands in for ATL (Active Template Library) types that the recovered native helpers point at; opaque (pointer use only) except where Module1 reads their fields.
using System.Runtime.InteropServices;

namespace ATL
{
	public struct CAtlBaseModule { }
	public struct CAtlException { }
	public struct CAtlReleaseManagedClassFactories { }
	public struct CComBSTR { }
	public struct CComCriticalSection { }
	public struct CComObjectRootBase { }
	public struct CComTypeInfoHolder
	{
		public struct stringdispid { }
	}
	public struct CComVariant { }
	public struct CHandle { }
	public struct CRegKey { }
	/// <summary>
	/// The 16-byte header ahead of a CString's characters (Module1.crk/crl): length, capacity and share count.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 16)]
	public struct CStringData
	{
		public int nDataLength;
		public int nAllocLength;
		public int nRefs;
	}
	/// <summary>
	/// One row of an interface map (Module1.ctj): the IID and the interface's byte offset in its object; a null piid ends the map.
	/// </summary>
	public unsafe struct _ATL_INTMAP_ENTRY
	{
		public _GUID* piid;
		public int dw;
	}
	public struct _ATL_SAFE_ALLOCA_IMPL
	{
		public struct et
		{
			public struct CAtlSafeAllocBufferNode { }
		}
	}
	public struct bn { }
	public struct bu { }
	public struct bw { }
	public struct bx { }
	public struct ew { }
	public struct ey { }
	public struct fu { }
	public struct fv { }
	public struct fx { }
	public struct gh { }
	public struct gl { }
	public struct ju { }
	public struct rf { }
	public struct rg { }
	public struct rh { }
	public struct rt { }
	public struct ru { }
	public struct rw { }
	public struct rz { }
	public struct sa { }
	public struct sb { }
	public struct ue { }
	public struct ug { }
	public struct ui { }
	public struct ul { }
	public struct um { }
	public struct un { }
	public struct uo { }
	public struct vb { }
	public struct vc { }
	public struct vd { }
	public struct vm { }
	public struct wx { }
	public struct xd { }
	public struct xi { }
	public struct xl { }
	public struct xm { }
	public struct xo { }
	public struct xp { }
	public struct xq { }
}
