// Stands in for Windows/COM structs (objbase.h, oaidl.h, winnt.h) and the native helpers' global structs; opaque, pointer use only.
using System.Runtime.InteropServices;

public struct IUnknown { }
public struct IDispatch { }
public struct ITypeInfo { }
public struct ITypeInfo2 { }
public struct IConnectionPoint { }
public struct IConnectionPointContainer { }
public struct ISupportErrorInfo { }
public struct IPersist { }
public struct IPersistStorage { }
public struct IPersistStreamInit { }
public struct IStorage { }
public struct HKEY__ { }
public struct HINSTANCE__ { }
public struct _RTL_CRITICAL_SECTION { }
/// <summary>
/// Unlike the Windows GUID, this stub has no Data1 to Data4 fields and keeps only its 16-byte size,
/// so a GUID's contents cannot be read through it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
public struct _GUID { }
[StructLayout(LayoutKind.Sequential, Size = 16)]
public struct tagVARIANT { }
[StructLayout(LayoutKind.Sequential, Size = 16)]
public struct _variant_t { }
[StructLayout(LayoutKind.Sequential, Size = 8)]
public struct _ULARGE_INTEGER { }
public struct va { }
public struct vi { }
public struct vl { }
public struct vn { }
public struct wq { }
public struct ww { }
public struct xc { }
public struct xh { }
public struct xj { }
public struct xk { }
public struct xn { }
