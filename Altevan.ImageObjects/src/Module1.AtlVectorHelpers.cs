/*
 * Implements, as raw pointer code over fixed byte offsets with 4-byte pointer fields, a set of
 * small helpers for native COM and container types. The first group manages BSTR ownership,
 * critical-section locks, VARIANT construction and clearing, GUID comparison and type-info
 * holders. COM failures are passed to _com_issue_error. The second group works on growable arrays
 * laid out as first, last and end-of-storage pointers at offsets 4, 8 and 12. These arrays hold
 * doubles (8-byte elements), pointers (4-byte elements), or 16-byte nested arrays of doubles.
 * Allocation, indexed access, iterator creation, copying, filling and teardown all share that
 * layout. ctm stands apart: it computes principal moments and the long-axis angle from
 * second-order moments.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal partial class Module1
{
    /// <summary>
    /// Replaces the string held in the first word of the holder with src, which the holder then
    /// owns. The old string is freed with SysFreeString before the new pointer is stored.
    /// </summary>
    internal static unsafe void cra(ATL.CComBSTR* bstr, char* src) {
        uint bSTR = (uint)(*(int*)bstr);
        // When both pointers are equal, the holder already owns src; freeing it first would leave
        // the holder pointing at released memory, so nothing is done.
        if (!((int)bSTR == (nint)src)) {
            Module1.SysFreeString((char*)bSTR);
            *(int*)bstr = (int)src;
        }
    }
    /// <summary>
    /// Sets up a lock record: the critical-section pointer goes at offset 0 and a locked flag byte
    /// at offset 4. The flag is cleared first, so a record built without an initial lock reads as
    /// unlocked.
    /// </summary>
    internal static unsafe ATL.ju* crb(ATL.ju* self, ATL.CComCriticalSection* cs, [MarshalAs(UnmanagedType.U1)] bool bInitialLock) {
        *(int*)self = (int)cs;
        *(sbyte*)((byte*)self + 4) = 0;
        // The flag is set only after EnterCriticalSection returns, so it marks a lock actually
        // held.
        if (bInitialLock) {
            Module1.EnterCriticalSection((_RTL_CRITICAL_SECTION*)cs);
            *(sbyte*)((byte*)self + 4) = 1;
        }
        return self;
    }
    /// <summary>
    /// Leaves the critical section only if the flag at offset 4 says it is held, so calling this
    /// twice or on an unlocked record does nothing.
    /// </summary>
    internal static unsafe void crc(ATL.ju* self) {
        if (*(byte*)((byte*)self + 4) != 0) {
            Module1.LeaveCriticalSection((_RTL_CRITICAL_SECTION*)(*(int*)self));
            *(sbyte*)((byte*)self + 4) = 0;
        }
    }
    /// <summary>
    /// Unlike crc, this leaves the critical section without checking the flag; callers must hold
    /// the lock.
    /// </summary>
    internal static unsafe void crd(ATL.ju* self) {
        Module1.LeaveCriticalSection((_RTL_CRITICAL_SECTION*)(*(int*)self));
        *(sbyte*)((byte*)self + 4) = 0;
    }
    /// <summary>
    /// Leaves the critical section directly and always reports 0.
    /// </summary>
    internal static unsafe int cre(ATL.CComCriticalSection* self) {
        Module1.LeaveCriticalSection((_RTL_CRITICAL_SECTION*)self);
        return 0;
    }
    /// <summary>
    /// Enters the critical section stored at offset 0 and records the lock in the flag byte, so a
    /// later crc releases it.
    /// </summary>
    internal static unsafe int crf(ATL.ju* self) {
        Module1.EnterCriticalSection((_RTL_CRITICAL_SECTION*)(*(int*)self));
        *(sbyte*)((byte*)self + 4) = 1;
        return 0;
    }
    /// <summary>
    /// Enters the critical section directly with no flag bookkeeping; pair it with cre, not crc.
    /// </summary>
    internal static unsafe int crg(ATL.CComCriticalSection* self) {
        Module1.EnterCriticalSection((_RTL_CRITICAL_SECTION*)self);
        return 0;
    }
    /// <summary>
    /// Reads the module handle stored in the second 4-byte field of the module object.
    /// </summary>
    internal static unsafe HINSTANCE__* crh(ATL.CAtlBaseModule* self) {
        return (HINSTANCE__*)(*(int*)((byte*)self + 4));
    }
    /// <summary>
    /// The holder points at the character data, and the 16-byte header sits just before it. For
    /// example, characters at 0x2010 give a header at 0x2000.
    /// </summary>
    internal static unsafe ATL.CStringData* crk(ATL.gh* self) {
        return (ATL.CStringData*)(*(int*)self - 16);
    }
    /// <summary>
    /// Inverse of crk: stores the address 16 bytes past the header, so crk(crl(p)) returns p.
    /// </summary>
    internal static unsafe void crl(ATL.gh* self, ATL.CStringData* pData) {
        *(int*)self = (int)((byte*)pData + 16);
    }
    /// <summary>
    /// Returns 1 when the GUID matches one fixed value held as four 32-bit words, and 0 otherwise.
    /// </summary>
    internal static unsafe int crm(_GUID* rguid1) {
        int isEqual;
        if (*(int*)rguid1 == 0 && *(int*)((byte*)rguid1 + 4) == 0 && *(int*)((byte*)rguid1 + 8) == 192 && *(int*)((byte*)rguid1 + 12) == 1174405120) {
            isEqual = 1;
        }
        else {
            isEqual = 0;
        }
        return isEqual;
    }
    /// <summary>
    /// Moves a VARIANT into self rather than copying it. Self is cleared first; a negative HRESULT
    /// from clearing goes to _com_issue_error before any bytes are moved.
    /// </summary>
    internal static unsafe void crs(_variant_t* self, tagVARIANT* varSrc) {
        int hr = Module1.VariantClear((tagVARIANT*)self);
        if (hr < 0) {
            Module1._com_issue_error(hr);
        }
        // The raw 16-byte copy transfers ownership of any contents. Zeroing the source type word
        // afterwards stops the source from also releasing them.
        Module1.memcpy_s(self, 16u, varSrc, 16u);
        *(short*)varSrc = 0;
    }
    /// <summary>
    /// Clears the VARIANT and sends a negative HRESULT to _com_issue_error.
    /// </summary>
    internal static unsafe void crt(_variant_t* self) {
        int hr = Module1.VariantClear((tagVARIANT*)self);
        if (hr < 0) {
            Module1._com_issue_error(hr);
        }
    }
    /// <summary>
    /// Passes negative HRESULTs to _com_issue_error; zero and positive values are ignored.
    /// </summary>
    internal static void cru(int hr) {
        if (hr < 0) {
            Module1._com_issue_error(hr);
        }
    }
    /// <summary>
    /// Initializes an empty VARIANT in place and returns the same pointer.
    /// </summary>
    internal static unsafe _variant_t* crv(_variant_t* self) {
        Module1.VariantInit((tagVARIANT*)self);
        return self;
    }
    /// <summary>
    /// Builds a VARIANT from a 32-bit value under one of three type tags; the value goes at offset
    /// 8.
    /// </summary>
    internal static unsafe _variant_t* crv(_variant_t* self, int lSrc, ushort vtSrc) {
        switch (vtSrc) {
            case 3:
                *(short*)self = 3;
                *(int*)((byte*)self + 8) = lSrc;
                break;
            case 10:
                *(short*)self = 10;
                *(int*)((byte*)self + 8) = lSrc;
                break;
            // Tag 11 stores a 16-bit flag, not the integer: any nonzero lSrc becomes -1 and zero
            // stays 0. For example, 5 becomes -1.
            case 11:
                *(short*)self = 11;
                *(short*)((byte*)self + 8) = (short)(lSrc != 0 ? -1 : 0);
                break;
            // Any other tag sends a fixed error code to _com_issue_error without setting the type
            // word.
            default:
                Module1._com_issue_error(-2147024809);
                break;
        }
        return self;
    }
    internal static unsafe void crw(_variant_t* self) {
        Module1.VariantClear((tagVARIANT*)self);
    }
    /// <summary>
    /// Builds a VARIANT from a 16-bit value; the tag is tested as an offset from 2.
    /// </summary>
    internal static unsafe _variant_t* crv(_variant_t* self, short sSrc, ushort vtSrc) {
        // An offset of 0 means tag 2, which stores sSrc as is; an offset of 9 means tag 11, which
        // stores -1 or 0. Any other tag is an error.
        int offset = vtSrc - 2;
        if (offset != 0) {
            bool isBool = offset == 9;
            if (isBool) {
                *(short*)self = 11;
                bool isTrue = sSrc != 0;
                short boolValue;
                if (isTrue) {
                    boolValue = -1;
                }
                else {
                    boolValue = 0;
                }
                *(short*)((byte*)self + 8) = boolValue;
            }
            else {
                Module1._com_issue_error(-2147024809);
            }
        }
        else {
            *(short*)self = 2;
            *(short*)((byte*)self + 8) = sSrc;
        }
        return self;
    }
    internal static unsafe void cry(ATL.CComObjectRootBase* self) {
    }
    /// <summary>
    /// Loads type information through csa only when either word at offset 12 or 20 is still zero.
    /// Otherwise it returns 0 without reloading, so repeated calls are cheap.
    /// </summary>
    internal static unsafe int crz(ATL.CComTypeInfoHolder* self, uint lcid) {
        int hr = 0;
        bool needsLoad = *(int*)((byte*)self + 12) == 0 || *(int*)((byte*)self + 20) == 0;
        if (needsLoad) {
            hr = Module1.csa(self, lcid);
        }
        return hr;
    }
    internal static unsafe ATL.bu* byp(ATL.bu* self) {
        *(int*)self = 0;
        return self;
    }
    internal static unsafe ATL.fu* byx(ATL.fu* self) {
        *(int*)self = 0;
        return self;
    }
    /// <summary>
    /// Exposes the holder itself as the address of its interface slot, so a call can fill the slot
    /// directly.
    /// </summary>
    internal static unsafe ITypeInfo** csb(ATL.fu* self) {
        return (ITypeInfo**)self;
    }
    internal static unsafe ATL.bx* csd(ATL.bx* self) {
        *(int*)self = 0;
        return self;
    }
    internal static unsafe ATL.fx* cse(ATL.fx* self) {
        *(int*)self = 0;
        return self;
    }
    /// <summary>
    /// Returns the stored pointer reinterpreted as the fv type, without changing ownership.
    /// </summary>
    internal static unsafe ATL.fv* csi(ATL.fu* self) {
        return (ATL.fv*)(*(int*)self);
    }
    internal static unsafe ITypeInfo2** csj(ATL.fx* self) {
        return (ITypeInfo2**)self;
    }
    /// <summary>
    /// Returns the held interface pointer; the holder keeps ownership.
    /// </summary>
    internal static unsafe ITypeInfo* csl(ATL.fu* self) {
        return (ITypeInfo*)(*(int*)self);
    }
    /// <summary>
    /// Detaches the interface: the pointer is returned and the slot zeroed, so the caller takes
    /// over the reference and the holder no longer releases it.
    /// </summary>
    internal static unsafe ITypeInfo* csm(ATL.fu* self) {
        int typeInfo = *(int*)self;
        *(int*)self = 0;
        return (ITypeInfo*)typeInfo;
    }
    internal static unsafe int ocslen(char* x) {
        return Module1.lstrlenW(x);
    }
    /// <summary>
    /// Compares two GUIDs as four 32-bit words and returns 1 only when all four match.
    /// </summary>
    internal static unsafe int InlineIsEqualGUID(_GUID* rguid1, _GUID* rguid2) {
        int isEqual;
        if (*(int*)rguid1 == *(int*)rguid2 && *(int*)((byte*)rguid1 + 4) == *(int*)((byte*)rguid2 + 4) && *(int*)((byte*)rguid1 + 8) == *(int*)((byte*)rguid2 + 8) && *(int*)((byte*)rguid1 + 12) == *(int*)((byte*)rguid2 + 12)) {
            isEqual = 1;
        }
        else {
            isEqual = 0;
        }
        return isEqual;
    }
    /// <summary>
    /// Tests whether the holder's single pointer field equals pT.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool csu(ATL.ew* self, IUnknown* pT) {
        return *(int*)self == (nint)pT;
    }
    internal static unsafe IUnknown** csv(ATL.ew* self) {
        return (IUnknown**)self;
    }
    /// <summary>
    /// Returns the held string pointer without transferring ownership.
    /// </summary>
    internal static unsafe char* csw(ATL.CComBSTR* self) {
        return (char*)(*(int*)self);
    }
    /// <summary>
    /// Returns the address of the string slot so a call can write a new string into it.
    /// </summary>
    internal static unsafe char** csx(ATL.CComBSTR* self) {
        return (char**)self;
    }
    /// <summary>
    /// Returns the held interface pointer without changing ownership.
    /// </summary>
    internal static unsafe IUnknown* csz(ATL.ew* self) {
        return (IUnknown*)(*(int*)self);
    }
    internal static unsafe ATL.bn* byj(ATL.bn* self) {
        *(int*)self = 0;
        return self;
    }
    internal static unsafe ATL.ew* byu(ATL.ew* self) {
        *(int*)self = 0;
        return self;
    }
    internal static unsafe void cta(ATL.bw* self) {
    }
    internal static unsafe void ctb(ATL.CComObjectRootBase* self) {
    }
    internal static unsafe ATL.bw* ctc(ATL.bw* self) {
        *(int*)self = 0;
        return self;
    }
    internal static unsafe ATL.CComObjectRootBase* ctd(ATL.CComObjectRootBase* self) {
        *(int*)self = 0;
        return self;
    }
    internal static unsafe IDispatch* cte(IDispatch* self) {
        return self;
    }
    internal static unsafe int ctg(ATL.CComObjectRootBase* self) {
        return 0;
    }
    internal static unsafe ATL.CComBSTR* bvc(ATL.CComBSTR* self) {
        *(int*)self = 0;
        return self;
    }
    internal static unsafe IUnknown* cth(IUnknown* self) {
        return self;
    }
    /// <summary>
    /// Forwards the interface lookup, with all arguments unchanged, to ctj.
    /// </summary>
    internal static unsafe int cti(void* pThis, ATL._ATL_INTMAP_ENTRY* pEntries, _GUID* iid, void** ppvObject) {
        return Module1.ctj(pThis, pEntries, iid, ppvObject);
    }
    internal static unsafe void ctk(ATL.CComVariant* self) {
        Module1.VariantClear((tagVARIANT*)self);
    }
    /// <summary>
    /// Stores 1/sqrt(2), about 0.70711, as a float in bjw.
    /// </summary>
    internal static void ctl() {
        Module1.bjw = (float)(1.0 / Math.Sqrt(2.0));
    }
    /// <summary>
    /// Finds the eigenvalues of the symmetric 2x2 moment matrix as mean plus or minus the radius.
    /// For example, XX=3, YY=1, XY=0 gives mean 2 and radius 1, so min is 1, max is 3 and the angle
    /// is 0. With XY=1 instead, the radius is sqrt(2) and the angle is atan2(1,1)/2, which is pi/8.
    /// </summary>
    internal static void ctm(float sigmaXX, float sigmaYY, float sigmaXY, ref float minPrincipalMoment, ref float maxPrincipalMoment, ref float angleOfLongAxis, [MarshalAs(UnmanagedType.U1)] bool suppressNegatives) {
        float trace = sigmaXX + sigmaYY;
        float halfDifference = (sigmaXX - sigmaYY) * 0.5f;
        float radius = (float)Math.Sqrt(halfDifference * halfDifference + sigmaXY * sigmaXY);
        float mean = trace * 0.5f;
        float minMoment = mean - radius;
        minPrincipalMoment = minMoment;
        // Clamping applies to each moment separately and only when suppressNegatives is true; the
        // raw values are otherwise kept.
        bool clampMin = suppressNegatives && minMoment < 0f;
        if (clampMin) {
            minPrincipalMoment = 0f;
        }
        float maxMoment = mean + radius;
        maxPrincipalMoment = maxMoment;
        bool clampMax = suppressNegatives && maxMoment < 0f;
        if (clampMax) {
            maxPrincipalMoment = 0f;
        }
        double angle;
        // A zero radius means equal moments with no cross term, so no axis stands out; the angle
        // is set to 0 rather than left to atan2(0,0).
        if (0f == radius) {
            angle = 0.0;
        }
        else {
            angle = Math.Atan2(sigmaXY, halfDifference) * 0.5;
        }
        angleOfLongAxis = (float)angle;
    }
    /// <summary>
    /// Passes the embedded line object at byte offset 28 to dwt.
    /// </summary>
    internal static unsafe void ctn(Syn_LineOfFloats* self) {
        Module1.dwt((Syn_LineOfPixels*)((byte*)self + 28));
    }
    internal static unsafe void cto(Syn_LineOfFloats* self) {
    }
    /// <summary>
    /// Always uses tag 19 and stores the raw 32 bits at offset 8; no tag check is needed.
    /// </summary>
    internal static unsafe _variant_t* crv(_variant_t* self, uint ulSrc) {
        *(short*)self = 19;
        *(int*)((byte*)self + 8) = (int)ulSrc;
        return self;
    }
    /// <summary>
    /// Only tags 5 and 7 accept a double; both store it at offset 8. Any other tag goes to
    /// _com_issue_error.
    /// </summary>
    internal static unsafe _variant_t* crv(_variant_t* self, double dblSrc, ushort vtSrc) {
        int offset = vtSrc - 5;
        if (offset != 0) {
            if (offset != 2) {
                Module1._com_issue_error(-2147024809);
            }
            else {
                *(short*)self = 7;
                *(double*)((byte*)self + 8) = dblSrc;
            }
        }
        else {
            *(short*)self = 5;
            *(double*)((byte*)self + 8) = dblSrc;
        }
        return self;
    }
    /// <summary>
    /// Self is initialized before VariantCopy so the copy sees an empty destination; a failed copy
    /// goes to _com_issue_error.
    /// </summary>
    [SpecialName]
    internal static unsafe _variant_t* crv(_variant_t* self, _variant_t* varSrc) {
        Module1.VariantInit((tagVARIANT*)self);
        int hr = Module1.VariantCopy((tagVARIANT*)self, (tagVARIANT*)varSrc);
        if (hr < 0) {
            Module1._com_issue_error(hr);
        }
        return self;
    }
    /// <summary>
    /// Frees the pointer array buffer if one exists, then zeroes all three pointers so the array
    /// reads as empty.
    /// </summary>
    internal static unsafe void ctp(std.aez* self) {
        void* buffer = (void*)(*(int*)((byte*)self + 4));
        if (buffer != null) {
            Module1.delete(buffer);
        }
        *(int*)((byte*)self + 4) = 0;
        *(int*)((byte*)self + 8) = 0;
        *(int*)((byte*)self + 12) = 0;
    }
    /// <summary>
    /// Indexes a 4-byte-element array. The count is (last - first) &gt;&gt; 2; for example, first
    /// 0x1000 and last 0x100C give 3 elements, so _Pos 3 fails the check.
    /// </summary>
    internal static unsafe Syn_LineOfFloats** ctq(std.aez* self, uint _Pos) {
        void* buffer = (void*)(*(int*)((byte*)self + 4));
        bool isOutOfRange = buffer == null || _Pos >= (uint)(*(int*)((byte*)self + 8) - (int)buffer >> 2);
        if (isOutOfRange) {
            Module1._invalid_parameter_noinfo();
        }
        return (Syn_LineOfFloats**)((int)(_Pos * 4u) + *(int*)((byte*)self + 4));
    }
    /// <summary>
    /// Frees the double buffer if present and resets first, last and end to zero.
    /// </summary>
    internal static unsafe void cts(std.ael* self) {
        void* buffer = (void*)(*(int*)((byte*)self + 4));
        if (buffer != null) {
            Module1.delete(buffer);
        }
        *(int*)((byte*)self + 4) = 0;
        *(int*)((byte*)self + 8) = 0;
        *(int*)((byte*)self + 12) = 0;
    }
    /// <summary>
    /// Resizes with new elements set to 0.0 by calling the three-argument overload.
    /// </summary>
    internal static unsafe void ctt(std.ael* self, uint _Newsize) {
        Module1.ctt(self, _Newsize, 0.0);
    }
    /// <summary>
    /// Indexes the double array after a bounds check; the count is (last - first) &gt;&gt; 3. For
    /// example, 24 bytes give 3 elements, valid positions 0 to 2.
    /// </summary>
    internal static unsafe double* ctu(std.ael* self, uint _Pos) {
        void* buffer = (void*)(*(int*)((byte*)self + 4));
        bool isOutOfRange = buffer == null || _Pos >= (uint)(*(int*)((byte*)self + 8) - (int)buffer >> 3);
        if (isOutOfRange) {
            Module1._invalid_parameter_noinfo();
        }
        return (double*)((int)(_Pos * 8u) + *(int*)((byte*)self + 4));
    }
    /// <summary>
    /// Performs the same bounds-checked double indexing as ctu and returns the same address.
    /// </summary>
    internal static unsafe double* eca(std.ael* self, uint _Pos) {
        void* buffer = (void*)(*(int*)((byte*)self + 4));
        bool isOutOfRange = buffer == null || _Pos >= (uint)(*(int*)((byte*)self + 8) - (int)buffer >> 3);
        if (isOutOfRange) {
            Module1._invalid_parameter_noinfo();
        }
        return (double*)((int)(_Pos * 8u) + *(int*)((byte*)self + 4));
    }
    /// <summary>
    /// Fills the array with _Count copies of *_Val by delegating to cud.
    /// </summary>
    internal static unsafe void ctv(std.ael* self, uint _Count, double* _Val) {
        Module1.cud(self, _Count, _Val);
    }
    /// <summary>
    /// Tears down an array of 16-byte nested arrays. Each inner buffer is released by cwa before
    /// the outer buffer is deleted, since deleting the outer block first would lose the inner
    /// pointers.
    /// </summary>
    internal static unsafe void ctx(std.aem* self) {
        void* buffer = (void*)(*(int*)((byte*)self + 4));
        if (buffer != null) {
            Module1.cwa((std.ael*)buffer, (std.ael*)(*(int*)((byte*)self + 8)), (std.afc*)self);
            Module1.delete((void*)(*(int*)((byte*)self + 4)));
        }
        *(int*)((byte*)self + 4) = 0;
        *(int*)((byte*)self + 8) = 0;
        *(int*)((byte*)self + 12) = 0;
    }
    /// <summary>
    /// Indexes the nested array; each element is 16 bytes, so the count uses &gt;&gt; 4 and the
    /// address is first + _Pos * 16.
    /// </summary>
    internal static unsafe std.ael* cty(std.aem* self, uint _Pos) {
        void* buffer = (void*)(*(int*)((byte*)self + 4));
        bool isOutOfRange = buffer == null || _Pos >= (uint)(*(int*)((byte*)self + 8) - (int)buffer >> 4);
        if (isOutOfRange) {
            Module1._invalid_parameter_noinfo();
        }
        return (std.ael*)((int)(_Pos * 16u) + *(int*)((byte*)self + 4));
    }
    /// <summary>
    /// Performs the same bounds-checked nested indexing as cty.
    /// </summary>
    internal static unsafe std.ael* ecb(std.aem* self, uint _Pos) {
        void* buffer = (void*)(*(int*)((byte*)self + 4));
        bool isOutOfRange = buffer == null || _Pos >= (uint)(*(int*)((byte*)self + 8) - (int)buffer >> 4);
        if (isOutOfRange) {
            Module1._invalid_parameter_noinfo();
        }
        return (std.ael*)((int)(_Pos * 16u) + *(int*)((byte*)self + 4));
    }
    /// <summary>
    /// Element count of the pointer array; an unallocated array reports 0 without reading last.
    /// </summary>
    internal static unsafe uint ctz(std.aez* self) {
        void* buffer = (void*)(*(int*)((byte*)self + 4));
        int count;
        if (buffer == null) {
            count = 0;
        }
        else {
            count = *(int*)((byte*)self + 8) - (int)buffer >> 2;
        }
        return (uint)count;
    }
    /// <summary>
    /// Frees the pointer array buffer and resets all three pointers to zero.
    /// </summary>
    internal static unsafe void cua(std.aez* self) {
        void* buffer = (void*)(*(int*)((byte*)self + 4));
        if (buffer != null) {
            Module1.delete(buffer);
        }
        *(int*)((byte*)self + 4) = 0;
        *(int*)((byte*)self + 8) = 0;
        *(int*)((byte*)self + 12) = 0;
    }
    /// <summary>
    /// Resets only offsets 4, 8 and 12 to an empty array; the word at offset 0 is left untouched.
    /// </summary>
    internal static unsafe std.ael* ctr(std.ael* self) {
        *(int*)((byte*)self + 4) = 0;
        *(int*)((byte*)self + 8) = 0;
        *(int*)((byte*)self + 12) = 0;
        return self;
    }
    /// <summary>
    /// Counts the doubles from the distance between first and last in bytes divided by 8; a null
    /// buffer gives 0.
    /// </summary>
    internal static unsafe uint cuc(std.ael* self) {
        void* buffer = (void*)(*(int*)((byte*)self + 4));
        int count;
        if (buffer == null) {
            count = 0;
        }
        else {
            count = *(int*)((byte*)self + 8) - (int)buffer >> 3;
        }
        return (uint)count;
    }
    /// <summary>
    /// Frees the double buffer and zeroes the pointers, leaving the array reusable as empty.
    /// </summary>
    internal static unsafe void cue(std.ael* self) {
        void* buffer = (void*)(*(int*)((byte*)self + 4));
        if (buffer != null) {
            Module1.delete(buffer);
        }
        *(int*)((byte*)self + 4) = 0;
        *(int*)((byte*)self + 8) = 0;
        *(int*)((byte*)self + 12) = 0;
    }
    internal static unsafe std.afe* cuf(std.afe* self, std.afa* _Al) {
        return self;
    }
    internal static unsafe std.afa* cug(std.afa* self) {
        return self;
    }
    [SpecialName]
    internal static unsafe std.afa* cug(std.afa* self, std.afa* other) {
        return self;
    }
    /// <summary>
    /// Counts the nested arrays as (last - first) &gt;&gt; 4; a null buffer gives 0.
    /// </summary>
    internal static unsafe uint cui(std.aem* self) {
        void* buffer = (void*)(*(int*)((byte*)self + 4));
        int count;
        if (buffer == null) {
            count = 0;
        }
        else {
            count = *(int*)((byte*)self + 8) - (int)buffer >> 4;
        }
        return (uint)count;
    }
    /// <summary>
    /// Performs the same teardown as ctx: each inner array is destroyed, then the outer buffer is
    /// freed and the pointers are zeroed.
    /// </summary>
    internal static unsafe void cuj(std.aem* self) {
        void* buffer = (void*)(*(int*)((byte*)self + 4));
        if (buffer != null) {
            Module1.cwa((std.ael*)buffer, (std.ael*)(*(int*)((byte*)self + 8)), (std.afc*)self);
            Module1.delete((void*)(*(int*)((byte*)self + 4)));
        }
        *(int*)((byte*)self + 4) = 0;
        *(int*)((byte*)self + 8) = 0;
        *(int*)((byte*)self + 12) = 0;
    }
    internal static unsafe std.aff* cuk(std.aff* self, std.afc* _Al) {
        return self;
    }
    internal static unsafe std.afc* cul(std.afc* self) {
        return self;
    }
    [SpecialName]
    internal static unsafe std.afc* cul(std.afc* self, std.afc* other) {
        return self;
    }
    internal static unsafe void cum(std.aez* self, Syn_LineOfFloats** _First, Syn_LineOfFloats** _Last) {
    }
    internal static unsafe void cun(std.afg* self, Syn_LineOfFloats** _Ptr, uint count) {
        Module1.delete(_Ptr);
    }
    /// <summary>
    /// Builds a begin iterator: the first word is the owning array and the second is the first
    /// element. first must not exceed last.
    /// </summary>
    internal static unsafe std.aew* cuo(std.ael* self, std.aew* result) {
        double* ptr = (double*)(*(int*)((byte*)self + 4));
        *(int*)result = 0;
        bool isOutOfRange = !((uint)ptr <= (uint)(*(int*)((byte*)self + 8)));
        if (isOutOfRange) {
            Module1._invalid_parameter_noinfo();
        }
        *(int*)result = (int)self;
        *(int*)((byte*)result + 4) = (int)ptr;
        return result;
    }
    /// <summary>
    /// Builds an end iterator pointing at last; the check requires first &lt;= last.
    /// </summary>
    internal static unsafe std.aew* cup(std.ael* self, std.aew* result) {
        double* ptr = (double*)(*(int*)((byte*)self + 8));
        *(int*)result = 0;
        bool isOutOfRange = !((uint)(*(int*)((byte*)self + 4)) <= (uint)ptr);
        if (isOutOfRange) {
            Module1._invalid_parameter_noinfo();
        }
        *(int*)result = (int)self;
        *(int*)((byte*)result + 4) = (int)ptr;
        return result;
    }
    /// <summary>
    /// Inserts _Count copies of *_Val before _Where by delegating to cuu.
    /// </summary>
    internal static unsafe void cuq(std.ael* self, std.aew _Where, uint _Count, double* _Val) {
        Module1.cuu(self, _Where, _Count, _Val);
    }
    /// <summary>
    /// Allocates room for _Capacity doubles and leaves the array empty, with last equal to first. A
    /// capacity of 0 allocates nothing and returns false. The limit 536870911 is 2^29 - 1, so the
    /// byte size _Capacity * 8 still fits in 32 bits.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool cus(std.ael* self, uint _Capacity) {
        *(int*)((byte*)self + 4) = 0;
        *(int*)((byte*)self + 8) = 0;
        *(int*)((byte*)self + 12) = 0;
        bool isEmpty = _Capacity == 0;
        bool result;
        if (isEmpty) {
            result = false;
        }
        else {
            bool isTooLarge = 536870911 < _Capacity;
            if (isTooLarge) {
                Module1.cve();
            }
            // End of storage is first plus _Capacity * 8 bytes; for example, 4 doubles at 0x1000
            // end at 0x1020.
            double* ptr = Module1.cvf((std.afa*)self, _Capacity);
            *(int*)((byte*)self + 4) = (int)ptr;
            *(int*)((byte*)self + 8) = (int)ptr;
            *(int*)((byte*)self + 12) = (int)((int)_Capacity * 8 + (nint)ptr);
            result = true;
        }
        return result;
    }
    internal static unsafe void cut(std.ael* self, double* _First, double* _Last) {
    }
    /// <summary>
    /// Writes _Count copies of *_Val from _Ptr onward and returns the address just past the last
    /// one, which is _Ptr itself when _Count is 0.
    /// </summary>
    internal static unsafe double* cuv(std.ael* self, double* _Ptr, uint _Count, double* _Val) {
        uint remaining = _Count;
        double* ptr = _Ptr;
        bool hasItems = _Count > 0;
        if (hasItems) {
            do {
                *ptr = *_Val;
                remaining -= 1;
                ptr += 1;
            }
            while (remaining > 0);
        }
        return (double*)((byte*)_Ptr + _Count * 8);
    }
    internal static unsafe void cuw(std.afa* self, double* _Ptr, uint count) {
        Module1.delete(_Ptr);
    }
    /// <summary>
    /// Works like cus but for 16-byte nested arrays, so the limit is 2^28 - 1 and end of storage is
    /// first plus _Capacity * 16.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool cux(std.aem* self, uint _Capacity) {
        *(int*)((byte*)self + 4) = 0;
        *(int*)((byte*)self + 8) = 0;
        *(int*)((byte*)self + 12) = 0;
        bool isEmpty = _Capacity == 0;
        bool result;
        if (isEmpty) {
            result = false;
        }
        else {
            bool isTooLarge = 268435455 < _Capacity;
            if (isTooLarge) {
                Module1.cvh();
            }
            std.ael* ptr = Module1.cvi((std.afc*)self, _Capacity);
            *(int*)((byte*)self + 4) = (int)ptr;
            *(int*)((byte*)self + 8) = (int)ptr;
            *(int*)((byte*)self + 12) = (int)((int)_Capacity * 16 + (nint)ptr);
            result = true;
        }
        return result;
    }
    /// <summary>
    /// Destroys the nested arrays in [_First, _Last) without freeing the block that holds them.
    /// </summary>
    internal static unsafe void cuy(std.aem* self, std.ael* _First, std.ael* _Last) {
        Module1.cwa(_First, _Last, (std.afc*)self);
    }
    internal static unsafe void cva(std.afc* self, std.ael* _Ptr, uint count) {
        Module1.delete(_Ptr);
    }
    /// <summary>
    /// Capacity is measured to the end-of-storage pointer, not to last, so it is at least the count
    /// from cuc.
    /// </summary>
    internal static unsafe uint cvc(std.ael* self) {
        void* buffer = (void*)(*(int*)((byte*)self + 4));
        int capacity;
        if (buffer == null) {
            capacity = 0;
        }
        else {
            capacity = *(int*)((byte*)self + 12) - (int)buffer >> 3;
        }
        return (uint)capacity;
    }
    /// <summary>
    /// Fixed maximum count for double arrays, matching the limit checked in cus.
    /// </summary>
    internal static unsafe uint cvd(std.ael* self) {
        return 536870911;
    }
    internal static unsafe uint cvg(std.aem* self) {
        return 268435455;
    }
    /// <summary>
    /// Builds an iterator after checking that _Ptr lies within [first, last] of the container; a
    /// null container also fails the check. Position last itself is allowed, so end iterators pass.
    /// </summary>
    internal static unsafe std.aew* cvj(std.aew* self, double* _Ptr, std._Container_base* _Pvector) {
        *(int*)self = 0;
        bool isOutOfRange = _Pvector == null || (uint)(*(int*)((byte*)_Pvector + 4)) > (uint)_Ptr || !((uint)_Ptr <= (uint)(*(int*)((byte*)_Pvector + 8)));
        if (isOutOfRange) {
            Module1._invalid_parameter_noinfo();
        }
        *(int*)self = (int)_Pvector;
        *(int*)((byte*)self + 4) = (int)_Ptr;
        return self;
    }
    /// <summary>
    /// Inequality compares element pointers only after confirming both iterators belong to the same
    /// non-null container.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool cvl(std.aex* self, std.aex* _Right) {
        uint container = (uint)(*(int*)self);
        bool isIncompatible = container == 0 || (int)container != *(int*)_Right;
        if (isIncompatible) {
            Module1._invalid_parameter_noinfo();
        }
        return *(int*)((byte*)self + 4) != *(int*)((byte*)_Right + 4);
    }
    internal static unsafe uint cvm(std.afa* self) {
        return 536870911;
    }
    internal static unsafe uint cvn(std.afc* self) {
        return 268435455;
    }
    /// <summary>
    /// Same range-checked iterator construction as cvj, for the aex iterator type.
    /// </summary>
    internal static unsafe std.aex* cvo(std.aex* self, double* _Ptr, std._Container_base* _Pvector) {
        *(int*)self = 0;
        bool isOutOfRange = _Pvector == null || (uint)(*(int*)((byte*)_Pvector + 4)) > (uint)_Ptr || !((uint)_Ptr <= (uint)(*(int*)((byte*)_Pvector + 8)));
        if (isOutOfRange) {
            Module1._invalid_parameter_noinfo();
        }
        *(int*)self = (int)_Pvector;
        *(int*)((byte*)self + 4) = (int)_Ptr;
        return self;
    }
    /// <summary>
    /// Equality, with the same same-container precondition as cvl.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool cvq(std.aex* self, std.aex* _Right) {
        uint container = (uint)(*(int*)self);
        bool isIncompatible = container == 0 || (int)container != *(int*)_Right;
        if (isIncompatible) {
            Module1._invalid_parameter_noinfo();
        }
        return *(int*)((byte*)self + 4) == *(int*)((byte*)_Right + 4);
    }
    internal static unsafe std.afi* cvr(std.afi* self) {
        *(int*)self = 0;
        return self;
    }
    internal static unsafe void cvt(Syn_LineOfFloats** _First, Syn_LineOfFloats** _Last, std.afg* _Al) {
    }
    /// <summary>
    /// Copies the doubles in [_First, _Last) forward to _Dest and returns the end of the
    /// destination. memmove_s allows overlapping ranges, and an empty range copies nothing.
    /// </summary>
    internal static unsafe double* cvu(double* _First, double* _Last, double* _Dest) {
        int count = (int)((nint)_Last - (nint)_First >> 3);
        int byteCount = count * 8;
        double* end = (double*)((byte*)_Dest + byteCount);
        bool hasItems = count > 0;
        if (hasItems) {
            Module1.memmove_s(_Dest, (uint)byteCount, _First, (uint)byteCount);
        }
        return end;
    }
    internal static unsafe void cvv(double* _First, double* _Last, std.afa* _Al) {
    }
    /// <summary>
    /// Same forward copy as cvu, used to move elements into new storage; returns one past the last
    /// written.
    /// </summary>
    internal static unsafe double* cvw(std.ael* self, double* _First, double* _Last, double* _Ptr) {
        uint count = (uint)(int)((nint)_Last - (nint)_First >> 3);
        int byteCount = (int)count * 8;
        double* end = (double*)((byte*)_Ptr + byteCount);
        bool hasItems = count > 0;
        if (hasItems) {
            Module1.memmove_s(_Ptr, (uint)byteCount, _First, (uint)byteCount);
        }
        return end;
    }
    /// <summary>
    /// Overwrites every element of [_First, _Last) with *_Val; equal bounds write nothing.
    /// </summary>
    internal static unsafe void cvx(double* _First, double* _Last, double* _Val) {
        double* ptr = _First;
        bool hasItems = _First != _Last;
        if (hasItems) {
            do {
                *ptr = *_Val;
                ptr += 1;
            }
            while (ptr != _Last);
        }
    }
    /// <summary>
    /// Backward copy: the destination block ends at _Dest, so it starts at _Dest - count*8, and
    /// that start is returned. For example, 3 doubles copied to end at 0x1030 fill 0x1018 to
    /// 0x1030.
    /// </summary>
    internal static unsafe double* cvy(double* _First, double* _Last, double* _Dest) {
        int count = (int)((nint)_Last - (nint)_First >> 3);
        int byteCount = count * 8;
        double* ptr = (double*)((byte*)_Dest - byteCount);
        bool hasItems = count > 0;
        if (hasItems) {
            Module1.memmove_s(ptr, (uint)byteCount, _First, (uint)byteCount);
        }
        return ptr;
    }
    /// <summary>
    /// Fills _Count consecutive doubles from _First with *_Val; a count of 0 writes nothing.
    /// </summary>
    internal static unsafe void cvz(double* _First, uint _Count, double* _Val, std.afa* _Al) {
        uint remaining = _Count;
        double* ptr = _First;
        bool hasItems = _Count > 0;
        if (hasItems) {
            do {
                *ptr = *_Val;
                remaining -= 1;
                ptr += 1;
            }
            while (remaining > 0);
        }
    }
    /// <summary>
    /// Destroys each 16-byte nested array in the range by freeing its buffer and zeroing its three
    /// pointer fields; the block holding the range is not freed.
    /// </summary>
    internal static unsafe void cwa(std.ael* _First, std.ael* _Last, std.afc* _Al) {
        bool hasItems = _First != _Last;
        if (hasItems) {
            // The cursor sits at offset 4 of each element, so the stop test subtracts 4 to compare
            // element starts with _Last.
            byte* element = (byte*)_First + 4;
            do {
                void* buffer = (void*)(*(int*)element);
                bool hasBuffer = buffer != null;
                if (hasBuffer) {
                    Module1.delete(buffer);
                }
                *(int*)element = 0;
                *(int*)(element + 4) = 0;
                *(int*)(element + 8) = 0;
                element += 16;
            }
            while (element - 4 != (byte*)_Last);
        }
    }
    internal static unsafe std.afj* cwe(std.afj* self, std.afg* _Al) {
        return self;
    }
    internal static unsafe std.afg* cwf(std.afg* self) {
        return self;
    }
    [SpecialName]
    internal static unsafe std.afg* cwf(std.afg* self, std.afg* other) {
        return self;
    }
    internal static unsafe std._Int_iterator_tag cwg(int* value) {
        return default(std._Int_iterator_tag);
    }
    internal static unsafe std._Scalar_ptr_iterator_tag cwi(Syn_LineOfFloats*** first, Syn_LineOfFloats*** last) {
        return default(std._Scalar_ptr_iterator_tag);
    }
    internal static unsafe void cvt(Syn_LineOfFloats** _First, Syn_LineOfFloats** _Last, std.afg* _Al, std._Scalar_ptr_iterator_tag iteratorTag) {
    }
    internal static unsafe double* cwj(double** _It) {
        return *_It;
    }
    internal static unsafe std.random_access_iterator_tag* cwk(std.random_access_iterator_tag* self, double** first, double** last) {
        return self;
    }
    internal static unsafe std._Scalar_ptr_iterator_tag cwl(double** first, double** last) {
        return default(std._Scalar_ptr_iterator_tag);
    }
    /// <summary>
    /// Forward copy with the same byte arithmetic as cvu; the tag arguments only select this
    /// overload.
    /// </summary>
    internal static unsafe double* cwm(double* _First, double* _Last, double* _Dest, std.random_access_iterator_tag categoryTag, std._Scalar_ptr_iterator_tag scalarTag, std._Range_checked_iterator_tag checkedTag) {
        int count = (int)((nint)_Last - (nint)_First >> 3);
        int byteCount = count * 8;
        double* end = (double*)((byte*)_Dest + byteCount);
        bool hasItems = count > 0;
        if (hasItems) {
            Module1.memmove_s(_Dest, (uint)byteCount, _First, (uint)byteCount);
        }
        return end;
    }
    internal static unsafe void cvv(double* _First, double* _Last, std.afa* _Al, std._Scalar_ptr_iterator_tag iteratorTag) {
    }
    /// <summary>
    /// Same forward copy as cwn's siblings; returns _Dest plus the bytes written.
    /// </summary>
    internal static unsafe double* cwn(double* _First, double* _Last, double* _Dest, std.afa* _Al) {
        uint count = (uint)(int)((nint)_Last - (nint)_First >> 3);
        int byteCount = (int)count * 8;
        double* end = (double*)((byte*)_Dest + byteCount);
        bool hasItems = count > 0;
        if (hasItems) {
            Module1.memmove_s(_Dest, (uint)byteCount, _First, (uint)byteCount);
        }
        return end;
    }
    /// <summary>
    /// Advances _First itself while filling, so the caller's range is consumed in place.
    /// </summary>
    internal static unsafe void cwo(double* _First, double* _Last, double* _Val) {
        bool hasItems = _First != _Last;
        if (hasItems) {
            do {
                *_First = *_Val;
                _First += 1;
            }
            while (_First != _Last);
        }
    }
    internal static unsafe std._Undefined_move_tag cwp(double** iterator) {
        return default(std._Undefined_move_tag);
    }
    /// <summary>
    /// Backward copy matching cvy: the data lands just before _Dest and the new start is returned.
    /// </summary>
    internal static unsafe double* cwq(double* _First, double* _Last, double* _Dest, std.random_access_iterator_tag _First_dest_cat, std._Undefined_move_tag moveTag, std._Range_checked_iterator_tag checkedTag) {
        int count = (int)((nint)_Last - (nint)_First >> 3);
        int byteCount = count * 8;
        double* ptr = (double*)((byte*)_Dest - byteCount);
        bool hasItems = count > 0;
        if (hasItems) {
            Module1.memmove_s(ptr, (uint)byteCount, _First, (uint)byteCount);
        }
        return ptr;
    }
    /// <summary>
    /// Count-based fill equal to cvz; the tag parameters only choose the overload.
    /// </summary>
    internal static unsafe void cwr(double* _First, uint _Count, double* _Val, std.afa* allocator, std._Scalar_ptr_iterator_tag scalarTag, std._Range_checked_iterator_tag checkedTag) {
        uint remaining = _Count;
        double* ptr = _First;
        bool hasItems = _Count > 0;
        if (hasItems) {
            do {
                *ptr = *_Val;
                remaining -= 1;
                ptr += 1;
            }
            while (remaining > 0);
        }
    }
    internal static unsafe std._Nonscalar_ptr_iterator_tag cws(std.ael** first, std.ael** last) {
        return default(std._Nonscalar_ptr_iterator_tag);
    }
    /// <summary>
    /// Destroys nested arrays one 16-byte element at a time, stepping _First directly and stopping
    /// when it reaches _Last.
    /// </summary>
    internal static unsafe void cwa(std.ael* _First, std.ael* _Last, std.afc* _Al, std._Nonscalar_ptr_iterator_tag iteratorTag) {
        bool hasItems = _First != _Last;
        if (hasItems) {
            do {
                void* buffer = (void*)(*(int*)((byte*)_First + 4));
                bool hasBuffer = buffer != null;
                if (hasBuffer) {
                    Module1.delete(buffer);
                }
                *(int*)((byte*)_First + 4) = 0;
                *(int*)((byte*)_First + 8) = 0;
                *(int*)((byte*)_First + 12) = 0;
                _First = (std.ael*)((byte*)_First + 16);
            }
            while (_First != _Last);
        }
    }
    /// <summary>
    /// Copy-constructs a nested array at _Ptr from _Val using ctr; a null _Ptr skips construction.
    /// </summary>
    internal static unsafe void cwv(std.afc* allocator, std.ael* _Ptr, std.ael* _Val) {
        void* memory = _Ptr;
        std.ael* target = _Ptr;
        bool constructed = false;
        try {
            bool isNull = _Ptr == null;
            if (isNull) {
                constructed = true;
            }
            else {
                Module1.ctr(_Ptr, _Val);
                constructed = true;
            }
        }
        finally
        {
            // constructed stays false only if ctr throws, and then the finally block releases the
            // target memory before the exception continues.
            if (!constructed) {
                Module1.delete(target, memory);
            }
        }
    }
    /// <summary>
    /// Destroys one nested array in place, freeing its buffer and zeroing its pointers, without
    /// releasing the 16 bytes it occupies.
    /// </summary>
    internal static unsafe void cww(std.afc* allocator, std.ael* _Ptr) {
        void* buffer = (void*)(*(int*)((byte*)_Ptr + 4));
        bool hasBuffer = buffer != null;
        if (hasBuffer) {
            Module1.delete(buffer);
        }
        *(int*)((byte*)_Ptr + 4) = 0;
        *(int*)((byte*)_Ptr + 8) = 0;
        *(int*)((byte*)_Ptr + 12) = 0;
    }
}
