using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
    /// <summary>
    /// Bit 0 set once SelectPlatformThunk has tested the platform; akl holds the result (true on Win9x).
    /// </summary>
    internal static uint alf;
    internal static bool akl;
    
    /// <summary>
    /// 1/sqrt(2), set by ctl.
    /// </summary>
    internal static float bjw;
    
    /// <summary>
    /// Raises the HRESULT as an exception (AtlThrow).
    /// </summary>
    internal static void buu(int hr)
    {
        throw new COMException(null, hr);
    }
    
    /// <summary>
    /// Raises the HRESULT as an exception (_com_error).
    /// </summary>
    internal static void _com_issue_error(int hr)
    {
        buu(hr);
    }
    
    /// <summary>
    /// The C runtime's report of an invalid parameter: raises rather than returning.
    /// </summary>
    internal static void _invalid_parameter_noinfo()
    {
        throw new ArgumentException();
    }
    
    /// <summary>
    /// Runs func when the process exits; returns 0 as registered.
    /// </summary>
    internal static unsafe int _atexit_m(delegate*<void> func)
    {
        IntPtr f = (IntPtr)func;
        AppDomain.CurrentDomain.ProcessExit += (sender, e) => ((delegate*<void>)f)();
        return 0;
    }
    
    /// <summary>
    /// operator delete: frees memory from the C runtime heap.
    /// </summary>
    internal static unsafe void delete(void* p)
    {
        free(p);
    }
    
    /// <summary>
    /// Placement delete: the memory belongs to the caller, so nothing is freed.
    /// </summary>
    internal static unsafe void delete(void* p, void* place)
    {
    }
    
    /// <summary>
    /// Allocates room for _Count doubles; raises out-of-memory when the heap refuses.
    /// </summary>
    internal static unsafe double* cvf(std.afa* self, uint _Count)
    {
        void* p = malloc(_Count * 8);
        if (p == null)
        {
            throw new OutOfMemoryException();
        }
        return (double*)p;
    }
    
    /// <summary>
    /// Allocates room for _Count 16-byte vectors; raises out-of-memory when the heap refuses.
    /// </summary>
    internal static unsafe std.ael* cvi(std.afc* self, uint _Count)
    {
        void* p = malloc(_Count * 16);
        if (p == null)
        {
            throw new OutOfMemoryException();
        }
        return (std.ael*)p;
    }
    
    /// <summary>
    /// Raised when a vector of doubles would pass its maximum size.
    /// </summary>
    internal static void cve()
    {
        throw new ArgumentException("vector<T> too long");
    }
    
    /// <summary>
    /// Raised when a vector of vectors would pass its maximum size.
    /// </summary>
    internal static void cvh()
    {
        throw new ArgumentException("vector<T> too long");
    }
    
    /// <summary>
    /// Builds _Count copies of *_Val in an empty vector.
    /// </summary>
    internal static unsafe void cud(std.ael* self, uint _Count, double* _Val)
    {
        if (cus(self, _Count))
        {
            *(int*)((byte*)self + 8) = (int)cuv(self, (double*)*(int*)((byte*)self + 4), _Count, _Val);
        }
    }
    
    /// <summary>
    /// Copy constructor: the new vector gets its own buffer holding _Right's elements.
    /// </summary>
    internal static unsafe std.ael* ctr(std.ael* self, std.ael* _Right)
    {
        if (cus(self, cuc(_Right)))
        {
            *(int*)((byte*)self + 8) = (int)cvw(self, (double*)*(int*)((byte*)_Right + 4), (double*)*(int*)((byte*)_Right + 8), (double*)*(int*)((byte*)self + 4));
        }
        return self;
    }
    
    /// <summary>
    /// Resizes to _Newsize: grows by appending copies of _Val, shrinks by dropping the tail.
    /// </summary>
    internal static unsafe void ctt(std.ael* self, uint _Newsize, double _Val)
    {
        uint size = cuc(self);
        if (size < _Newsize)
        {
            std.aew end;
            cuu(self, *cup(self, &end), _Newsize - size, &_Val);
        }
        else if (_Newsize < size)
        {
            *(int*)((byte*)self + 8) = *(int*)((byte*)self + 4) + (int)_Newsize * 8;
        }
    }
    
    /// <summary>
    /// Inserts _Count copies of *_Val before _Where, moving to a larger buffer when capacity is short.
    /// </summary>
    internal static unsafe void cuu(std.ael* self, std.aew _Where, uint _Count, double* _Val)
    {
        if (_Count == 0)
        {
            return;
        }
        // Copied first: _Val may point into the buffer that moves.
        double val = *_Val;
        double* first = (double*)*(int*)((byte*)self + 4);
        double* last = (double*)*(int*)((byte*)self + 8);
        double* where = (double*)*(int*)((byte*)&_Where + 4);
        uint size = cuc(self);
        if (cvd(self) - size < _Count)
        {
            cve();
        }
        if (cvc(self) < size + _Count)
        {
            double* buffer = cvf((std.afa*)self, size + _Count);
            double* ptr = cuv(self, cvu(first, where, buffer), _Count, &val);
            cvu(where, last, ptr);
            if (first != null)
            {
                delete(first);
            }
            *(int*)((byte*)self + 4) = (int)buffer;
            *(int*)((byte*)self + 8) = (int)(buffer + size + _Count);
            *(int*)((byte*)self + 12) = (int)(buffer + size + _Count);
        }
        else
        {
            cvy(where, last, last + _Count);
            cuv(self, where, _Count, &val);
            *(int*)((byte*)self + 8) = (int)(last + _Count);
        }
    }
    
    /// <summary>
    /// Destructor of the image wrapper.
    /// </summary>
    internal static unsafe void cam(Altevan.ImageObjects.CIOImageWrapper* pThis)
    {
        pThis->Dispose();
    }
    
    /// <summary>
    /// Releases the module's class factories at exit; nothing in the library registers one, so there is nothing to release.
    /// </summary>
    internal static void bww()
    {
    }
    
    /// <summary>
    /// Shares a CString's data block with one more string: its share count goes up and the same block is returned.
    /// </summary>
    internal static unsafe ATL.CStringData* ckf(ATL.CStringData* pData)
    {
        pData->nRefs++;
        return pData;
    }
    
    /// <summary>
    /// Empties a CString: a block it holds alone is cut to length 0, a shared one is left to the others for a new empty block.
    /// </summary>
    internal static unsafe void csy(ATL.gh* self)
    {
        ATL.CStringData* pData = crk(self);
        if (pData->nRefs > 1)
        {
            pData->nRefs--;
            pData = (ATL.CStringData*)malloc(18);
            if (pData == null)
            {
                buu(-2147024882);
            }
            pData->nAllocLength = 0;
            pData->nRefs = 1;
            crl(self, pData);
        }
        pData->nDataLength = 0;
        *(char*)((byte*)pData + 16) = '\0';
    }
    
    /// <summary>
    /// Loading a type info needs a registered type library, which this platform lacks: returns TYPE_E_CANTLOADLIBRARY, leaving the holder unloaded.
    /// </summary>
    internal static unsafe int csa(ATL.CComTypeInfoHolder* self, uint lcid)
    {
        return -2147312566;
    }
    
    /// <summary>
    /// QueryInterface over an interface map: IUnknown takes the first row, else the row with the IID; the interface is AddRef'd, E_NOINTERFACE when none.
    /// </summary>
    internal static unsafe int ctj(void* pThis, ATL._ATL_INTMAP_ENTRY* pEntries, _GUID* iid, void** ppvObject)
    {
        if (ppvObject == null)
        {
            return -2147467261;
        }
        *ppvObject = null;
        for (ATL._ATL_INTMAP_ENTRY* entry = pEntries; entry->piid != null; entry++)
        {
            if (crm(iid) != 0 || InlineIsEqualGUID(entry->piid, iid) != 0)
            {
                void* p = (byte*)pThis + entry->dw;
                Marshal.AddRef((IntPtr)p);
                *ppvObject = p;
                return 0;
            }
        }
        return -2147467262;
    }
    
    /// <summary>
    /// Tears down the vector of 4-byte interface entries at offset 8 (first, last, end at 12, 16, 20): frees its buffer and zeroes it.
    /// </summary>
    internal static unsafe void cfo(xj* self)
    {
        void* buffer = (void*)(*(int*)((byte*)self + 12));
        if (buffer != null)
        {
            delete(buffer);
        }
        *(int*)((byte*)self + 12) = 0;
        *(int*)((byte*)self + 16) = 0;
        *(int*)((byte*)self + 20) = 0;
    }
    
    /// <summary>
    /// Destructor of a native line of pixels: frees its unmanaged buffer, allocated as Syn_LineOfFloats allocates its own.
    /// </summary>
    internal static unsafe void dwt(Syn_LineOfPixels* self)
    {
        if (self->m_pData != null)
        {
            Marshal.FreeHGlobal((IntPtr)self->m_pData);
        }
        self->m_pData = null;
    }
}