// Stands in for the Windows (kernel32), COM (oleaut32) and C runtime (msvcrt) functions that Module1 calls: declared as the DllImports they are.
using System.Runtime.InteropServices;

internal partial class Module1
{
	/// <summary>
	/// Each BSTR taken as uint here is 32 bits wide, while oleaut32 takes a pointer-sized BSTR, so
	/// these declarations match it only in a 32-bit process.
	/// </summary>
	[DllImport("oleaut32.dll", EntryPoint = "SysFreeString")]
	internal static extern void SysFreeString(uint bstr);
	[DllImport("oleaut32.dll", EntryPoint = "SysFreeString")]
	internal static extern unsafe void SysFreeString(char* bstr);
	[DllImport("oleaut32.dll")]
	internal static extern unsafe char* SysAllocStringByteLen(sbyte* psz, uint len);
	[DllImport("oleaut32.dll")]
	internal static extern uint SysStringByteLen(uint bstr);
	[DllImport("oleaut32.dll")]
	internal static extern unsafe int VariantCopy(tagVARIANT* pvargDest, tagVARIANT* pvargSrc);
	[DllImport("oleaut32.dll")]
	internal static extern unsafe int VariantClear(tagVARIANT* pvarg);
	[DllImport("oleaut32.dll")]
	internal static extern unsafe void VariantInit(tagVARIANT* pvarg);

	[DllImport("kernel32.dll")]
	internal static extern uint GetLastError();
	[DllImport("kernel32.dll")]
	internal static extern uint GetVersion();
	[DllImport("kernel32.dll")]
	internal static extern unsafe int InterlockedExchange(int* target, uint value);
	[DllImport("kernel32.dll")]
	internal static extern unsafe void EnterCriticalSection(_RTL_CRITICAL_SECTION* lpCriticalSection);
	[DllImport("kernel32.dll")]
	internal static extern unsafe void LeaveCriticalSection(_RTL_CRITICAL_SECTION* lpCriticalSection);
	[DllImport("kernel32.dll")]
	internal static extern unsafe void DeleteCriticalSection(_RTL_CRITICAL_SECTION* lpCriticalSection);
	[DllImport("kernel32.dll")]
	internal static extern unsafe int lstrlenW(char* lpString);
	[DllImport("kernel32.dll")]
	internal static extern unsafe int WideCharToMultiByte(uint codePage, uint dwFlags, char* lpWideCharStr, int cchWideChar, sbyte* lpMultiByteStr, int cbMultiByte, sbyte* lpDefaultChar, int* lpUsedDefaultChar);

	/// <summary>
	/// The size_t parameters of these C runtime functions are declared uint, which equals the
	/// runtime's size_t only in a 32-bit process.
	/// </summary>
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	internal static extern unsafe void* malloc(uint size);
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	internal static extern unsafe void free(void* memblock);
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	internal static extern unsafe void* calloc(uint num, uint size);
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	internal static extern unsafe void* _recalloc(void* memblock, uint num, uint size);
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	internal static extern unsafe int wcscpy_s(char* strDestination, uint numberOfElements, char* strSource);
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	internal static extern unsafe int memcpy_s(void* dest, uint destSize, void* src, uint count);
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	internal static extern unsafe int memmove_s(void* dest, uint destSize, void* src, uint count);
}
