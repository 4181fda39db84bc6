internal partial class Module1
{
    /// <summary>
    /// Computes the product in 64 bits so it is exact, then narrows only if it fits in Int32. For
    /// example, 65536 * 65536 = 4294967296 exceeds int.MaxValue, so *piResult is left untouched and
    /// the negative code is returned. Returns 0 on success.
    /// </summary>
    internal static unsafe int MultiplyInt32(int* piResult, int iLeft, int iRight)
    {
        long llResult = (long)iLeft * (long)iRight;
        if (llResult >= int.MinValue && llResult <= int.MaxValue)
        {
            *piResult = (int)llResult;
            return 0;
        }
        // On overflow the output is not written, so callers must check the return value before
        // reading *piResult.
        return -2147024809;
    }
    
    /// <summary>
    /// The product of two 32-bit values always fits in 64 bits, so one upper-bound test is enough.
    /// For example, 0x10000 * 0xFFFF = 0xFFFF0000 is stored, but 0x10000 * 0x10000 = 0x100000000 is
    /// rejected.
    /// </summary>
    internal static unsafe int MultiplyUInt32(uint* piResult, uint iLeft, uint iRight)
    {
        ulong ullResult = (ulong)iLeft * (ulong)iRight;
        if (ullResult > 0xFFFFFFFFul)
        {
            return -2147024809;
        }
        *piResult = (uint)ullResult;
        return 0;
    }
    
    internal static unsafe void* AllocateMemory(uint nBytes)
    {
        return malloc(nBytes);
    }
    
    internal static unsafe void FreeMemory(void* p)
    {
        free(p);
    }
    
    /// <summary>
    /// Treats the pointer slot as a 32-bit integer and the new pointer as a 32-bit value, exchanges
    /// them through InterlockedExchange, and returns the previous contents of the slot.
    /// </summary>
    internal static unsafe void* InterlockedExchangePointer(void** pp, void* pNew)
    {
        return ((void*)InterlockedExchange(((int*)pp), ((uint)pNew)));
    }
    
    /// <summary>
    /// Stores hr in the first 4 bytes of the exception object and returns the same pointer, so the
    /// call can be used inside an expression.
    /// </summary>
    internal static unsafe ATL.CAtlException* InitAtlException(ATL.CAtlException* pThis, int hr)
    {
        *((int*)pThis) = hr;
        return pThis;
    }
    
    internal static void ThrowLastWin32Error()
    {
        // The last error is read first, before any other call can replace it.
        uint dwError = GetLastError();
        int hr;
        // Zero and values already negative as int (high bit set) pass through unchanged. Any other
        // value keeps its low 16 bits and gets facility 7 plus the severity bit, so dwError 5
        // becomes 0x80070005.
        if (((int)dwError) <= 0)
        {
            hr = ((int)dwError);
        }
        else
        {
            hr = ((int)(((((int)dwError) & 0x0000FFFF) | (7 << 16)) | 0x80000000));
        }
        buu(hr);
    }
    
    /// <summary>
    /// Results 0 and 80 are returned unchanged. Result 12 first reaches buu with one code. Results
    /// 12, 22 and 34 then reach buu with a second code and return nError. Every other value reaches
    /// buu with a general code and returns 0.
    /// </summary>
    internal static int CrtErrorCheck(int nError)
    {
        if (nError == 0 || nError == 80)
        {
            return nError;
        }
        if (nError == 12)
        {
            buu(-2147024882);
        }
        if (nError == 12 || nError == 22 || nError == 34)
        {
            buu(-2147024809);
            return nError;
        }
        buu(-2147467259);
        return 0;
    }
    
    /// <summary>
    /// Applies the same classification as CrtErrorCheck to the result of wcscpy_s; _S1max is the
    /// destination capacity in characters, as wcscpy_s expects.
    /// </summary>
    internal static unsafe void CheckedWcscpy(char* _S1, uint _S1max, char* _S2)
    {
        int nError = wcscpy_s(_S1, _S1max, _S2);
        if (nError == 0 || nError == 80)
        {
            return;
        }
        if (nError == 12)
        {
            buu(-2147024882);
        }
        if (nError == 12 || nError == 22 || nError == 34)
        {
            buu(-2147024809);
        }
        buu(-2147467259);
    }
    
    internal static unsafe int TermCriticalSection(ATL.CComCriticalSection* pThis)
    {
        DeleteCriticalSection(((_RTL_CRITICAL_SECTION*)pThis));
        return 0;
    }
    
    /// <summary>
    /// Deep-copies the BSTR held in src's first slot. A zero source gives a null copy; otherwise a
    /// new string with the same byte length is allocated from the source bytes. The copy is stored
    /// before the allocation check, so pThis holds a defined value even when buu is reached.
    /// </summary>
    internal static unsafe ATL.CComBSTR* CComBstrCopyConstruct(ATL.CComBSTR* pThis, ATL.CComBSTR* src)
    {
        char* bstrCopy;
        uint bstrSrc = (uint)*((int*)src);
        if (bstrSrc == 0)
        {
            bstrCopy = null;
        }
        else
        {
            bstrCopy = SysAllocStringByteLen((sbyte*)bstrSrc, SysStringByteLen(bstrSrc));
        }
        *((char**)pThis) = bstrCopy;
        // Allocation failed only when the source was non-null and no copy came back; a null source
        // giving null is the normal empty case.
        if (((*((int*)src) != 0) && (bstrCopy == null)))
        {
            buu(-2147024882);
        }
        return pThis;
    }
    
    /// <summary>
    /// The returned copy belongs to the caller, who must release it with SysFreeString; a null
    /// string gives null without allocating.
    /// </summary>
    internal static unsafe char* CComBstrCopy(ATL.CComBSTR* pThis)
    {
        uint bstrSrc = (uint)*((int*)pThis);
        if (bstrSrc == 0)
        {
            return null;
        }
        return SysAllocStringByteLen((sbyte*)bstrSrc, SysStringByteLen(bstrSrc));
    }
    
    internal static unsafe bool CComBstrIsEmpty(ATL.CComBSTR* pThis)
    {
        return ((*((int*)pThis) == 0));
    }
    
    /// <summary>
    /// Frees the string in the first slot without clearing the slot, so the object must not be
    /// freed or read again afterwards.
    /// </summary>
    internal static unsafe void CComBstrDestroy(ATL.CComBSTR* pThis)
    {
        SysFreeString(*((uint*)pThis));
    }
    
    /// <summary>
    /// The type tag (first 16 bits) is set to 0 before VariantCopy, because VariantCopy clears its
    /// destination first and would otherwise act on uninitialised memory.
    /// </summary>
    internal static unsafe ATL.CComVariant* CComVariantCopyConstruct(ATL.CComVariant* pThis, ATL.CComVariant* varSrc)
    {
        int nRes;
        *((short*)pThis) = 0;
        nRes = VariantCopy(((tagVARIANT*)pThis), ((tagVARIANT*)varSrc));
        // On failure the variant is left holding the failure: type tag 10 with the HRESULT in the
        // value slot at byte 8, and then the code is passed to buu.
        if ((nRes < 0))
        {
            *((short*)pThis) = 10;
            *((int*)((sbyte*)pThis + 8)) = nRes;
            buu(nRes);
        }
        return pThis;
    }
    
    /// <summary>
    /// Returns VariantCopy's HRESULT unchanged and does not rewrite the destination on failure,
    /// unlike CComVariantInternalCopy.
    /// </summary>
    internal static unsafe int CComVariantCopy(ATL.CComVariant* pThis, tagVARIANT* pSrc)
    {
        return VariantCopy(((tagVARIANT*)pThis), pSrc);
    }
    
    /// <summary>
    /// Unlike the copy constructor, this does not zero the type tag first, so pThis must already
    /// hold a valid variant.
    /// </summary>
    internal static unsafe void CComVariantInternalCopy(ATL.CComVariant* pThis, tagVARIANT* pSrc)
    {
        int nRes;
        nRes = VariantCopy(((tagVARIANT*)pThis), pSrc);
        if ((nRes < 0))
        {
            *((short*)pThis) = 10;
            *((int*)((sbyte*)pThis + 8)) = nRes;
            buu(nRes);
        }
    }
    
    /// <summary>
    /// Moves ownership of the handle. The source slot is zeroed so only pThis holds it afterwards;
    /// for example, h holding 0x1234 ends with h = 0 and pThis = 0x1234.
    /// </summary>
    internal static unsafe ATL.CHandle* CHandleCopyConstruct(ATL.CHandle* pThis, ATL.CHandle* h)
    {
        void* hSrc = ((void*)*((uint*)h));
        *((uint*)h) = 0;
        *((int*)pThis) = ((int)hSrc);
        return pThis;
    }
    
    /// <summary>
    /// Overwrites the slot without closing any handle it already held, so the caller must detach or
    /// close that handle first.
    /// </summary>
    internal static unsafe void CHandleAttach(ATL.CHandle* pThis, void* h)
    {
        *((int*)pThis) = ((int)h);
    }
    
    /// <summary>
    /// Returns the handle and zeroes the slot, so the caller becomes responsible for closing it.
    /// </summary>
    internal static unsafe void* CHandleDetach(ATL.CHandle* pThis)
    {
        void* h = ((void*)*((uint*)pThis));
        *((uint*)pThis) = 0;
        return h;
    }
    
    internal static unsafe ATL.CAtlReleaseManagedClassFactories* InitReleaseManagedClassFactories(ATL.CAtlReleaseManagedClassFactories* pThis)
    {
        return pThis;
    }
    
    /// <summary>
    /// Registers bww as a shutdown callback through _atexit_m. Each call adds another registration.
    /// </summary>
    internal static unsafe void RegisterReleaseManagedClassFactories()
    {
        _atexit_m((delegate*<void>)(&bww));
    }
    
    /// <summary>
    /// Moves ownership of a registry key handle: key's slot is nulled and pThis receives the
    /// handle.
    /// </summary>
    internal static unsafe ATL.CRegKey* CRegKeyCopyConstruct(ATL.CRegKey* pThis, ATL.CRegKey* key)
    {
        HKEY__* hKeySrc = *((HKEY__**)key);
        *((HKEY__**)key) = null;
        *((int*)pThis) = ((int)hKeySrc);
        return pThis;
    }
    
    /// <summary>
    /// Returns the key and zeroes the slot, so the caller is responsible for closing the key.
    /// </summary>
    internal static unsafe HKEY__* CRegKeyDetach(ATL.CRegKey* pThis)
    {
        HKEY__* pKey = *((HKEY__**)pThis);
        *((int*)pThis) = 0;
        return pKey;
    }
    
    internal static unsafe void CRegKeyAttach(ATL.CRegKey* pThis, HKEY__* hKey)
    {
        *((int*)pThis) = ((int)hKey);
    }
    
    internal static unsafe void StringDispIdDestroy(ATL.CComTypeInfoHolder.stringdispid* pThis)
    {
        SysFreeString(*((uint*)pThis));
    }
    
    /// <summary>
    /// Picks one of two function pointers for the current platform and publishes it atomically into
    /// *ppThunk. Bit 0 of alf records that the platform test has run, and akl caches its result, so
    /// GetVersion is called at most once per successful test.
    /// </summary>
    internal static unsafe void SelectPlatformThunk(void** ppThunk, void* pfnWin9x, void* pfnNT)
    {
        if ((alf & 1) == 0)
        {
            alf = alf | 1;
            bool fVersionTested = false;
            try
            {
                // GetVersion sets its top bit on the older Windows family, so a set bit 31 selects
                // pfnWin9x.
                akl = (byte)(GetVersion() >> 31) != 0;
                fVersionTested = true;
            }
            finally
            {
                // If GetVersion threw before fVersionTested was set, clearing bit 0 makes the next
                // call repeat the test instead of trusting an unset akl.
                if (!fVersionTested)
                {
                    alf = alf & 0xFFFFFFFE;
                }
            }
        }
        if (akl)
        {
            InterlockedExchangePointer(ppThunk, pfnWin9x);
        }
        else
        {
            InterlockedExchangePointer(ppThunk, pfnNT);
        }
    }
    
    /// <summary>
    /// Starts an empty list: the first 4 bytes hold the head pointer, and 0 means no blocks yet.
    /// </summary>
    internal static unsafe ATL._ATL_SAFE_ALLOCA_IMPL.et* SafeAllocInit(ATL._ATL_SAFE_ALLOCA_IMPL.et* pThis)
    {
        *((int*)pThis) = 0;
        return pThis;
    }
    
    /// <summary>
    /// Each block carries an 8-byte header before the caller's data. The header's first 4 bytes
    /// link to the previous head, so blocks form a last-in, first-out list. A 100-byte request
    /// allocates 108 bytes and returns node + 8.
    /// </summary>
    internal static unsafe void* SafeAllocate(ATL._ATL_SAFE_ALLOCA_IMPL.et* pThis, uint nRequestedSize)
    {
        ATL._ATL_SAFE_ALLOCA_IMPL.et.CAtlSafeAllocBufferNode* node;
        uint nRealRequestedSize;
        
        nRealRequestedSize = 0;
        // The subtraction form keeps nRequestedSize + 8 from wrapping. 0xFFFFFFF7 leaves a
        // difference of exactly 8 and passes with a total of 0xFFFFFFFF, while 0xFFFFFFF8 leaves 7
        // and goes to buu.
        if (0xFFFFFFFF - nRequestedSize >= 8)
        {
            nRealRequestedSize = nRequestedSize + 8;
        }
        else
        {
            buu(-2147024809);
        }
        node = ((ATL._ATL_SAFE_ALLOCA_IMPL.et.CAtlSafeAllocBufferNode*)malloc(nRealRequestedSize));
        // A failed malloc returns null before any linking, so the list is unchanged.
        if ((node == null))
        {
            return null;
        }
        *((int*)node) = *((int*)pThis);
        *((int*)pThis) = (int)node;
        return ((sbyte*)node + 8);
    }
    
    internal static unsafe ATL.ey* TempBufferInit(ATL.ey* pThis)
    {
        *((int*)pThis) = 0;
        return pThis;
    }
    
    /// <summary>
    /// The first slot points either at the inline area starting at byte 4 or at a heap block; only
    /// a heap block is freed.
    /// </summary>
    internal static unsafe void TempBufferDestroy(ATL.ey* pThis)
    {
        if (*((int*)pThis) != (int)((sbyte*)pThis + 4))
        {
            TempBufferFreeHeap(pThis);
        }
    }
    
    internal static unsafe sbyte* TempBufferGet(ATL.ey* pThis)
    {
        return *((sbyte**)pThis);
    }
    
    /// <summary>
    /// Up to 128 bytes use the inline area that follows the pointer slot; larger sizes go to
    /// TempBufferAllocateHeap. For example, 64 gives pThis + 4 and 200 gives a 200-byte malloc.
    /// nElements is used directly as the byte count.
    /// </summary>
    internal static unsafe sbyte* TempBufferAllocate(ATL.ey* pThis, uint nElements)
    {
        uint nBytes;
        ulong ullResult;
        
        nBytes = 0;
        ullResult = nElements;
        if (ullResult <= 0xFFFFFFFFul)
        {
            nBytes = ((uint)(ullResult));
        }
        else
        {
            buu(-2147024809);
        }
        // Exactly 128 still fits inline; 129 is the smallest size that goes to the heap.
        if (nBytes > 128)
        {
            TempBufferAllocateHeap(pThis, nBytes);
        }
        else
        {
            *((int*)pThis) = ((int)(sbyte*)pThis+4);
        }
        return *((sbyte**)pThis);
    }
    
    /// <summary>
    /// Frees the buffer only when it is not the inline area at byte 4, which matches the choice
    /// AllocateConvertBuffer makes.
    /// </summary>
    internal static unsafe void ConvertBufferDestroy(ATL.gl* pThis)
    {
        sbyte* pBuffer = *((sbyte**)pThis);
        if ((pBuffer != (sbyte*)pThis + 4))
        {
            free(pBuffer);
        }
    }
    
    internal static unsafe sbyte* ConvertBufferGet(ATL.gl* pThis)
    {
        return *((sbyte**)pThis);
    }
    
    /// <summary>
    /// Makes the same inline-or-heap choice as TempBufferAllocate with the same 128-byte threshold,
    /// taking the size in bytes directly.
    /// </summary>
    internal static unsafe sbyte* TempBufferAllocateBytes(ATL.ey* pThis, uint nBytes)
    {
        if (nBytes > 128)
        {
            TempBufferAllocateHeap(pThis, nBytes);
        }
        else
        {
            *((int*)pThis) = ((int)(sbyte*)pThis+4);
        }
        return *((sbyte**)pThis);
    }
    
    /// <summary>
    /// Only valid when the first slot holds a heap block; TempBufferDestroy checks that before
    /// calling.
    /// </summary>
    internal static unsafe void TempBufferFreeHeap(ATL.ey* pThis)
    {
        free(*((sbyte**)pThis));
    }
    
    /// <summary>
    /// Converts a null-terminated wide string to the given code page into pThis's buffer, which is
    /// inline up to 128 bytes and on the heap beyond that. The first guess allows 4 bytes per wide
    /// character including the terminator: "abc" gives nLengthW 4 and nLengthA 16, which fits
    /// inline.
    /// </summary>
    internal static unsafe void ConvertWideToMultiByte(ATL.gl* pThis, char* psz, uint nConvertCodePage)
    {
        // A null input leaves a null buffer pointer, so callers see null rather than an empty
        // string.
        if ((psz == null))
        {
            *((sbyte**)pThis) = null;
        }
        else
        {
            int nLengthA;
            // The +1 counts the terminator, so WideCharToMultiByte converts and writes it too.
            int nLengthW = lstrlenW(psz) + 1;
            nLengthA = nLengthW*4;
            AllocateConvertBuffer(((sbyte**)pThis), nLengthA, (sbyte*)pThis+4, 128);
            if ((0 == WideCharToMultiByte(nConvertCodePage, 0, psz, nLengthW, *((sbyte**)pThis), nLengthA, null, null)))
            {
                bool bConverted = false;
                // When the first attempt fails with last error 122, WideCharToMultiByte is asked
                // for the exact size (null output, zero length), the buffer is resized, and the
                // conversion is repeated. Any other failure, or a second failure, reaches
                // ThrowLastWin32Error while the last error is still set.
                if ((GetLastError() == 122))
                {
                    nLengthA = WideCharToMultiByte(nConvertCodePage, 0, psz, nLengthW, null, 0, null, null);
                    AllocateConvertBuffer(((sbyte**)pThis), nLengthA, (sbyte*)pThis+4, 128);
                    bConverted = (0 != WideCharToMultiByte(nConvertCodePage, 0, psz, nLengthW, *((sbyte**)pThis), nLengthA, null, null));
                }
                if (!bConverted)
                {
                    ThrowLastWin32Error();
                }
            }
        }
    }
    
    /// <summary>
    /// Skips the 8-byte header that SafeAllocate places before the data, giving the same address
    /// SafeAllocate returned.
    /// </summary>
    internal static unsafe void* SafeAllocNodeData(ATL._ATL_SAFE_ALLOCA_IMPL.et.CAtlSafeAllocBufferNode* pThis)
    {
        return ((sbyte*)pThis + 8);
    }
    
    /// <summary>
    /// Stores the new block in the first slot without freeing anything the slot held before.
    /// </summary>
    internal static unsafe void TempBufferAllocateHeap(ATL.ey* pThis, uint nBytes)
    {
        sbyte* pBuffer = ((sbyte*)malloc(nBytes));
        if ((pBuffer == null))
        {
            buu(-2147024882);
        }
        
        *((int*)pThis) = ((int)pBuffer);
    }
    
    /// <summary>
    /// Adds without calling buu. The subtraction test detects a wrap before adding, so 0xFFFFFFF0 +
    /// 0x20 fails because 0xF &lt; 0x20. The output is written only on success.
    /// </summary>
    internal static unsafe int TryAddUInt32(uint* ptResult, uint tLeft, uint tRight)
    {
        if ((0xFFFFFFFF-tLeft < tRight))
        {
            return -2147024809;
        }
        *ptResult = tLeft+tRight;
        return 0;
    }
    
    /// <summary>
    /// Overflow goes to buu; on that path tResult stays 0 and 0 is what returns.
    /// </summary>
    internal static uint AddUInt32(uint tLeft, uint tRight)
    {
        uint tResult;
        
        tResult = 0;
        if ((0xFFFFFFFF-tLeft >= tRight))
        {
            tResult = tLeft+tRight;
        }
        else
        {
            buu(-2147024809);
        }
        return tResult;
    }
    
    /// <summary>
    /// Tests the exact 64-bit product, so 70000 * 70000 = 4900000000 exceeds 0xFFFFFFFF and goes to
    /// buu, leaving a result of 0.
    /// </summary>
    internal static uint MultiplyUInt32Checked(uint tLeft, uint tRight)
    {
        ulong ullResult;
        uint tResult;
        
        tResult = 0;
        ullResult = (ulong)tLeft * (ulong)tRight;
        if (ullResult <= 0xFFFFFFFFul)
        {
            tResult = ((uint)(ullResult));
        }
        else
        {
            buu(-2147024809);
        }
        return tResult;
    }
    
    /// <summary>
    /// Frees pBuff only when it is a heap buffer rather than the caller's fixed buffer;
    /// nFixedBufferLength is not read.
    /// </summary>
    internal static unsafe void FreeConvertBuffer(sbyte* pBuff, sbyte* pszFixedBuffer, int nFixedBufferLength)
    {
        if ((pBuff != pszFixedBuffer))
        {
            free(pBuff);
        }
    }
    
    /// <summary>
    /// Sizes *ppBuff to nLength bytes. A heap buffer that must grow is resized with _recalloc, and
    /// one that now fits returns to the fixed buffer and is freed. A fixed buffer that is too small
    /// is replaced by a zeroed calloc block; otherwise it stays. With a fixed length of 128, 16
    /// stays fixed and 300 moves to the heap.
    /// </summary>
    internal static unsafe void AllocateConvertBuffer(sbyte** ppBuff, int nLength, sbyte* pszFixedBuffer, int nFixedBufferLength)
    {
        if ((ppBuff == null))
        {
            buu(-2147024809);
        }
        
        if ((nLength < 0))
        {
            buu(-2147024809);
        }
        
        if ((pszFixedBuffer == null))
        {
            buu(-2147024809);
        }
        
        // *ppBuff must already be either pszFixedBuffer or a heap block from an earlier call,
        // because any other value is handed to _recalloc or free.
        uint pBuff = ((uint)*((int*)ppBuff));
        if (((sbyte*)pBuff != pszFixedBuffer))
        {
            if ((nLength > nFixedBufferLength))
            {
                // _recalloc keeps the existing bytes, so contents survive when the buffer grows.
                sbyte* pBuffRealloced = ((sbyte*)_recalloc(((void*)pBuff), ((uint)nLength), ((uint)1ul)));
                if ((pBuffRealloced == null))
                {
                    buu(-2147024882);
                }
                
                *((int*)ppBuff) = ((int)pBuffRealloced);
            }
            else
            {
                free(((void*)pBuff));
                *((int*)ppBuff) = ((int)pszFixedBuffer);
            }
        }
        else
        {
            // A fixed buffer that is too small is replaced by a new zeroed block; nothing is
            // copied from the fixed buffer.
            if ((nLength > nFixedBufferLength))
            {
                *((int*)ppBuff) = ((int)calloc(((uint)nLength), ((uint)1ul)));
            }
            else
            {
                *((int*)ppBuff) = ((int)pszFixedBuffer);
            }
        }
        
        // Catches a null from calloc in the fixed-to-heap case.
        if ((*((int*)ppBuff) == 0))
        {
            buu(-2147024882);
        }
    }
    
    internal static unsafe ISupportErrorInfo* AsSupportErrorInfo(ISupportErrorInfo* pThis)
    {
        return pThis;
    }
    
    internal static unsafe IConnectionPointContainer* AsConnectionPointContainer(IConnectionPointContainer* pThis)
    {
        return pThis;
    }
    
    internal static unsafe ATL.rt* GetRtInterface(ATL.rt* pThis)
    {
        return pThis;
    }
    
    internal static unsafe ATL.ru* GetRuInterface(ATL.ru* pThis)
    {
        return pThis;
    }
    
    /// <summary>
    /// Stores the parent in pointer slot 7 (byte 28 with 4-byte pointers); GetImageParent reads the
    /// same slot.
    /// </summary>
    internal static unsafe void SetImageParent(DIOImage* pThis, Altevan.ImageObjects.CIOImageWrapper* parent)
    {
        *((Altevan.ImageObjects.CIOImageWrapper**)pThis + 7) = parent;
    }
    
    internal static unsafe Altevan.ImageObjects.CIOImageWrapper* GetImageParent(DIOImage* pThis)
    {
        return *((Altevan.ImageObjects.CIOImageWrapper**)pThis + 7);
    }
    
    /// <summary>
    /// Both this and GetImageControllingUnknown return the address of byte 20 inside the object,
    /// not a value loaded from it.
    /// </summary>
    internal static unsafe IUnknown* GetImageUnknown(DIOImage* pThis)
    {
        return ((IUnknown*)((sbyte*)pThis + 20));
    }
    
    internal static unsafe IUnknown* GetImageControllingUnknown(DIOImage* pThis)
    {
        return ((IUnknown*)((sbyte*)pThis + 20));
    }
    
    internal static unsafe ATL.rz* GetRzInterface(ATL.rz* pThis)
    {
        return pThis;
    }
    
    internal static unsafe ATL.sa* GetSaInterface(ATL.sa* pThis)
    {
        return pThis;
    }
    
    internal static unsafe ATL.sb* GetSbInterface(ATL.sb* pThis)
    {
        return pThis;
    }
    
    internal static unsafe IPersistStorage* AsPersistStorage(IPersistStorage* pThis)
    {
        return pThis;
    }
    
    internal static unsafe IPersist* AsPersist(IPersist* pThis)
    {
        return pThis;
    }
    
    /// <summary>
    /// The zoom value is a float at byte 4, and SetZoomPercent writes the same field.
    /// </summary>
    internal static unsafe float GetZoomPercent(CBaseServer* pThis)
    {
        return *((float*)((sbyte*)pThis + 4));
    }
    
    internal static unsafe void SetZoomPercent(CBaseServer* pThis, float zoomPercent)
    {
        *((float*)((sbyte*)pThis + 4)) = zoomPercent;
    }
    
    /// <summary>
    /// Returns the address of the point embedded at byte 8, so writes through the result change the
    /// server object itself.
    /// </summary>
    internal static unsafe Syn_Point* GetBaseServerPoint(CBaseServer* pThis)
    {
        return ((Syn_Point*)((sbyte*)pThis + 8));
    }
    
    /// <summary>
    /// The 32-bit slot at byte 8 holds a GCHandle value. The managed Image is reached through its
    /// Target, so the handle must stay allocated while this wrapper is used.
    /// </summary>
    internal static unsafe Altevan.ImageObjects.Image GetTargetImage(Altevan.ImageObjects.CIOImageWrapper* pThis)
    {
        return ((Altevan.ImageObjects.Image)(((System.Runtime.InteropServices.GCHandle)(System.IntPtr)(*((uint*)pThis + 2)))).Target);
    }
    
    /// <summary>
    /// Returns the pointer stored at byte 12 without adding a reference.
    /// </summary>
    internal static unsafe ATL.rh* GetWrappedObject(Altevan.ImageObjects.CIOImageWrapper* pThis)
    {
        return *((ATL.rh**)((sbyte*)pThis + 12));
    }
    
    internal static unsafe ATL.ue* GetUeInterface(ATL.ue* pThis)
    {
        return pThis;
    }
    
    /// <summary>
    /// Zeroes the int fields at bytes 16 to 44 and passes the embedded field at byte 12 to csy.
    /// Bytes 0 to 11 are left as they are.
    /// </summary>
    internal static unsafe void ResetFileValues(CIOFileValues* pThis)
    {
        *((int*)((sbyte*)pThis + 20)) = 0;
        *((int*)((sbyte*)pThis + 16)) = 0;
        csy(((ATL.gh*)((sbyte*)pThis + 12)));
        *((int*)((sbyte*)pThis + 24)) = 0;
        *((int*)((sbyte*)pThis + 28)) = 0;
        *((int*)((sbyte*)pThis + 32)) = 0;
        *((int*)((sbyte*)pThis + 36)) = 0;
        *((int*)((sbyte*)pThis + 40)) = 0;
        *((int*)((sbyte*)pThis + 44)) = 0;
    }
    
    internal static unsafe ATL.ui* GetUiInterface(ATL.ui* pThis)
    {
        return pThis;
    }
    
    /// <summary>
    /// Passes the embedded object at byte 44 to dwt.
    /// </summary>
    internal static unsafe void HistogramDestroy(Syn_Histogram* pThis)
    {
        dwt(((Syn_LineOfPixels*)((sbyte*)pThis + 44)));
    }
    
    internal static unsafe void HistogramBaseDestroy(Syn_Histogram* pThis)
    {
    }
    
    internal static unsafe void LineOfPixelsWithMathsDestroy(Syn_LineOfPixelsWithMaths* pThis)
    {
    }
    
    internal static unsafe void LineOfLongsDestroy(Syn_LineOfLongs* pThis)
    {
    }
    
    internal static unsafe ATL.ul* GetUlInterface(ATL.ul* pThis)
    {
        return pThis;
    }
    
    internal static unsafe ATL.um* GetUmInterface(ATL.um* pThis)
    {
        return pThis;
    }
    
    internal static unsafe ATL.un* GetUnInterface(ATL.un* pThis)
    {
        return pThis;
    }
    
    internal static unsafe ATL.uo* GetUoInterface(ATL.uo* pThis)
    {
        return pThis;
    }
    
    /// <summary>
    /// cam always runs on the object. The memory is released only when bit 0 of flags is set, so
    /// flags 0 cleans up in place without freeing. Returns pThis in both cases.
    /// </summary>
    internal static unsafe void* ImageWrapperScalarDelete(Altevan.ImageObjects.CIOImageWrapper* pThis, uint flags)
    {
        cam(pThis);
        if (((flags & 0x01) != 0))
        {
            delete(pThis);
        }
        return pThis;
    }
    
    /// <summary>
    /// Squared Euclidean distance with no square root, for example 25 for (0,0) and (3,4), so
    /// comparisons between distances need no floating point.
    /// </summary>
    internal static int DistanceSquared(System.Drawing.Point first, System.Drawing.Point second)
    {
        int dx = first.X - second.X;
        int dy = first.Y - second.Y;
        return dy * dy + dx * dx;
    }
    
    internal static unsafe ITypeInfo2* GetTypeInfo(ATL.fx* pThis)
    {
        return *((ITypeInfo2**)pThis);
    }
    
    /// <summary>
    /// The data header sits 16 bytes before the character pointer. ckf receives that header, and
    /// the new string points 16 bytes past the header ckf returns.
    /// </summary>
    internal static unsafe ATL.ug* CStringCopyConstruct(ATL.ug* pThis, ATL.ug* strSrc)
    {
        ATL.CStringData* pData = ckf((ATL.CStringData*)(*((int*)strSrc) - 16));
        *((int*)pThis) = (int)((sbyte*)pData + 16);
        return pThis;
    }
    
    /// <summary>
    /// Fails when ppCP is null. Otherwise it clears the output and returns the same fixed code, so
    /// no riid yields a connection point.
    /// </summary>
    internal static unsafe int FindConnectionPointRu(ATL.ru* pThis, _GUID* riid, IConnectionPoint** ppCP)
    {
        if ((ppCP == null))
        {
            return -2147467261;
        }
        *ppCP = null;
        return -2147220992;
    }
    
    /// <summary>
    /// Steps back 8 bytes from this interface to the start of the enclosing object. A null pThis
    /// stays null instead of becoming a small bogus address. Always returns 0.
    /// </summary>
    internal static unsafe int GetOuterVa(va* pThis, int* ppObject)
    {
        va* p;
        if ((pThis != null))
        {
            p = (va*)((sbyte*)pThis - 8);
        }
        else
        {
            p = null;
        }
        *((va**)ppObject) = p;
        return 0;
    }
    
    /// <summary>
    /// Reports exactly one type info, or returns the negative code when pctinfo is null.
    /// </summary>
    internal static unsafe int GetTypeInfoCountVb(ATL.vb* pThis, uint* pctinfo)
    {
        if ((pctinfo == null))
        {
            return -2147467261;
        }
        *pctinfo = 1;
        return 0;
    }
    
    /// <summary>
    /// Increments the count at byte 12 without interlocking and returns the new value, so calls on
    /// one object must not run concurrently.
    /// </summary>
    internal static unsafe uint AddRefVc(ATL.vc* pThis)
    {
        *((int*)((sbyte*)pThis + 12)) = *((int*)((sbyte*)pThis + 12))+1;
        return ((uint)*((int*)((sbyte*)pThis + 12)));
    }
    
    internal static unsafe IIOPoint* GetPointInterface(ATL.vd* pThis)
    {
        return *((IIOPoint**)pThis);
    }
    
    internal static unsafe int FindConnectionPointSa(ATL.sa* pThis, _GUID* riid, IConnectionPoint** ppCP)
    {
        if ((ppCP == null))
        {
            return -2147467261;
        }
        *ppCP = null;
        return -2147220992;
    }
    
    /// <summary>
    /// Sets the int at byte 4 to -1 and leaves everything else unchanged.
    /// </summary>
    internal static unsafe vi* InitVi(vi* pThis)
    {
        *((int*)((sbyte*)pThis + 4)) = -1;
        return pThis;
    }
    
    /// <summary>
    /// The enclosing object starts 8 bytes before pThis. Returns 1 when the int at its byte 48
    /// equals the int at pThis byte 4, and 0 otherwise.
    /// </summary>
    internal static unsafe int IsLastReader(vi* pThis)
    {
        sbyte* pOuter;
        if ((pThis != null))
        {
            pOuter = (sbyte*)pThis - 8;
        }
        else
        {
            pOuter = null;
        }
        int cReadersSeen;
        if ((*((int*)(pOuter + 48)) == *((int*)((sbyte*)pThis + 4))))
        {
            cReadersSeen = 1;
        }
        else
        {
            cReadersSeen = 0;
        }
        return cReadersSeen;
    }
    
    /// <summary>
    /// Always returns the fixed negative code without writing *pcbSize.
    /// </summary>
    internal static unsafe int GetSizeMax(vi* pThis, _ULARGE_INTEGER* pcbSize)
    {
        return -2147467263;
    }
    
    internal static unsafe int ViNoOp(vi* pThis)
    {
        return 0;
    }
    
    internal static unsafe int SbNoOpStorage(ATL.sb* pThis, IStorage* pStorage)
    {
        return 0;
    }
    
    internal static unsafe int SbNoOp(ATL.sb* pThis)
    {
        return 0;
    }
    
    /// <summary>
    /// Here the enclosing object starts 20 bytes before this interface, not 8 as in GetOuterVa.
    /// </summary>
    internal static unsafe int GetOuterVl(vl* pThis, int* ppObject)
    {
        vl* p;
        if ((pThis != null))
        {
            p = (vl*)((sbyte*)pThis - 20);
        }
        else
        {
            p = null;
        }
        *((vl**)ppObject) = p;
        return 0;
    }
    
    internal static unsafe int GetTypeInfoCountVm(ATL.vm* pThis, uint* pctinfo)
    {
        if ((pctinfo == null))
        {
            return -2147467261;
        }
        *pctinfo = 1;
        return 0;
    }
    
    /// <summary>
    /// Replaces the target of the existing GCHandle held in the 32-bit slot at byte 4. The handle
    /// itself stays the same; only the object it refers to changes.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe wq* SetManagedImage(wq* pThis, Altevan.ImageObjects.Image t)
    {
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)(System.IntPtr)(*((int*)pThis + 1));
        handle.Target = t;
        return pThis;
    }
    
    internal static unsafe Altevan.ImageObjects.Image GetManagedImage(wq* pThis)
    {
        return ((Altevan.ImageObjects.Image)(((System.Runtime.InteropServices.GCHandle)(System.IntPtr)(*((uint*)pThis + 1))).Target));
    }
    
    /// <summary>
    /// Same unsynchronised increment, on the count at byte 24.
    /// </summary>
    internal static unsafe uint AddRefRh(ATL.rh* pThis)
    {
        *((int*)((sbyte*)pThis + 24)) = *((int*)((sbyte*)pThis + 24))+1;
        return ((uint)*((int*)((sbyte*)pThis + 24)));
    }
    
    internal static unsafe int GetOuterWw(ww* pThis, int* ppObject)
    {
        ww* p;
        if ((pThis != null))
        {
            p = (ww*)((sbyte*)pThis - 4);
        }
        else
        {
            p = null;
        }
        *((ww**)ppObject) = p;
        return 0;
    }
    
    internal static unsafe int GetTypeInfoCountWx(ATL.wx* pThis, uint* pctinfo)
    {
        if ((pctinfo == null))
        {
            return -2147467261;
        }
        *pctinfo = 1;
        return 0;
    }
    
    internal static unsafe uint AddRefRe(ATL.re* pThis)
    {
        *((int*)((sbyte*)pThis + 8)) = *((int*)((sbyte*)pThis + 8))+1;
        return ((uint)*((int*)((sbyte*)pThis + 8)));
    }
    
    /// <summary>
    /// The iterator takes the container pointer as its owner and the value at the container's byte
    /// 4 as its current node.
    /// </summary>
    internal static unsafe std.rl.iterator* ListBegin(std.rl* pThis, std.rl.iterator* pResult)
    {
        *((std.rl**)((sbyte*)pResult + 4)) = *((std.rl**)((sbyte*)pThis + 4));
        *((std.rl**)pResult) = pThis;
        return pResult;
    }
    
    /// <summary>
    /// Both iterators must belong to the same container (first slot). A zero or mismatched owner
    /// goes to _invalid_parameter_noinfo before the node pointers at byte 4 are compared.
    /// </summary>
    internal static unsafe bool IteratorNotEqual(std.rl.const_iterator* pThis, std.rl.const_iterator* _Right)
    {
        uint _Myc = ((uint)*((int*)pThis));
        if (((_Myc == 0) || (*((int*)pThis) != *((int*)_Right))))
        {
            _invalid_parameter_noinfo();
        }
        return ((*((std.rl**)((sbyte*)pThis + 4)) != *((std.rl**)((sbyte*)_Right + 4))));
    }
    
    internal static unsafe int GetOuterXc(xc* pThis, int* ppObject)
    {
        xc* p;
        if ((pThis != null))
        {
            p = (xc*)((sbyte*)pThis - 4);
        }
        else
        {
            p = null;
        }
        *((xc**)ppObject) = p;
        return 0;
    }
    
    internal static unsafe int GetTypeInfoCountXd(ATL.xd* pThis, uint* pctinfo)
    {
        if ((pctinfo == null))
        {
            return -2147467261;
        }
        *pctinfo = 1;
        return 0;
    }
    
    internal static unsafe uint AddRefRf(ATL.rf* pThis)
    {
        *((int*)((sbyte*)pThis + 8)) = *((int*)((sbyte*)pThis + 8))+1;
        return ((uint)*((int*)((sbyte*)pThis + 8)));
    }
    
    internal static unsafe int GetOuterXh(xh* pThis, int* ppObject)
    {
        xh* p;
        if ((pThis != null))
        {
            p = (xh*)((sbyte*)pThis - 4);
        }
        else
        {
            p = null;
        }
        *((xh**)ppObject) = p;
        return 0;
    }
    
    internal static unsafe int GetTypeInfoCountXi(ATL.xi* pThis, uint* pctinfo)
    {
        if ((pctinfo == null))
        {
            return -2147467261;
        }
        *pctinfo = 1;
        return 0;
    }
    
    internal static unsafe uint AddRefRg(ATL.rg* pThis)
    {
        *((int*)((sbyte*)pThis + 8)) = *((int*)((sbyte*)pThis + 8))+1;
        return ((uint)*((int*)((sbyte*)pThis + 8)));
    }
    
    /// <summary>
    /// Element count is (end - begin) &gt;&gt; 2, with begin at byte 12 and end at byte 16, for
    /// example 0x1000 to 0x1010 gives 4. A zero begin means an empty sequence. Always returns 0.
    /// </summary>
    internal static unsafe int GetVectorCount(xj* pThis, int* pVal)
    {
        int _Count;
        uint _Myfirst = ((uint)*((int*)((sbyte*)pThis + 8+4)));
        if ((_Myfirst == 0))
        {
            _Count = 0;
        }
        else
        {
            _Count = (*((int*)((sbyte*)pThis + 8+8))-((int)_Myfirst)) >> 2;
        }
        *pVal = _Count;
        return 0;
    }
    
    internal static unsafe int GetOuterXk(xk* pThis, int* ppObject)
    {
        xk* p;
        if ((pThis != null))
        {
            p = (xk*)((sbyte*)pThis - 4);
        }
        else
        {
            p = null;
        }
        *((xk**)ppObject) = p;
        return 0;
    }
    
    internal static unsafe int GetTypeInfoCountXl(ATL.xl* pThis, uint* pctinfo)
    {
        if ((pctinfo == null))
        {
            return -2147467261;
        }
        *pctinfo = 1;
        return 0;
    }
    
    internal static unsafe uint AddRefXm(ATL.xm* pThis)
    {
        *((int*)((sbyte*)pThis + 8)) = *((int*)((sbyte*)pThis + 8))+1;
        return ((uint)*((int*)((sbyte*)pThis + 8)));
    }
    
    internal static unsafe int FindConnectionPointUo(ATL.uo* pThis, _GUID* riid, IConnectionPoint** ppCP)
    {
        if ((ppCP == null))
        {
            return -2147467261;
        }
        *ppCP = null;
        return -2147220992;
    }
    
    internal static unsafe int GetOuterXn(xn* pThis, int* ppObject)
    {
        xn* p;
        if ((pThis != null))
        {
            p = (xn*)((sbyte*)pThis - 8);
        }
        else
        {
            p = null;
        }
        *((xn**)ppObject) = p;
        return 0;
    }
    
    internal static unsafe int GetTypeInfoCountXo(ATL.xo* pThis, uint* pctinfo)
    {
        if ((pctinfo == null))
        {
            return -2147467261;
        }
        *pctinfo = 1;
        return 0;
    }
    
    internal static unsafe uint AddRefXp(ATL.xp* pThis)
    {
        *((int*)((sbyte*)pThis + 12)) = *((int*)((sbyte*)pThis + 12))+1;
        return ((uint)*((int*)((sbyte*)pThis + 12)));
    }
    
    internal static unsafe IIOVector* GetVectorInterface(ATL.xq* pThis)
    {
        return *((IIOVector**)pThis);
    }
    
    internal static unsafe ATL.vb* GetVbInterface(ATL.vb* pThis)
    {
        return pThis;
    }
    
    internal static unsafe IPersistStreamInit* AsPersistStreamInit(IPersistStreamInit* pThis)
    {
        return pThis;
    }
    
    internal static unsafe ATL.vm* GetVmInterface(ATL.vm* pThis)
    {
        return pThis;
    }
    
    internal static unsafe ATL.wx* GetWxInterface(ATL.wx* pThis)
    {
        return pThis;
    }
    
    internal static unsafe ATL.xd* GetXdInterface(ATL.xd* pThis)
    {
        return pThis;
    }
    
    internal static unsafe ATL.xi* GetXiInterface(ATL.xi* pThis)
    {
        return pThis;
    }
    
    /// <summary>
    /// Passes the address 4 bytes into pThis to cfo, or null when pThis is null.
    /// </summary>
    internal static unsafe void ForwardToSequence(DIOSESeq* pThis)
    {
        DIOSESeq* p;
        if ((pThis != null))
        {
            p = (DIOSESeq*)((sbyte*)pThis + 4);
        }
        else
        {
            p = null;
        }
        cfo(((xj*)p));
    }
    
    internal static unsafe ATL.xo* GetXoInterface(ATL.xo* pThis)
    {
        return pThis;
    }
    
    internal static unsafe IIOPoint* AsPoint(IIOPoint* pThis)
    {
        return pThis;
    }
    
    internal static unsafe IIOImage* AsImage(IIOImage* pThis)
    {
        return pThis;
    }
    
    internal static unsafe IIOColorStatistics* AsColorStatistics(IIOColorStatistics* pThis)
    {
        return pThis;
    }
    
    internal static unsafe IIOHistogram* AsHistogram(IIOHistogram* pThis)
    {
        return pThis;
    }
    
    internal static unsafe IIOStructuringElement* AsStructuringElement(IIOStructuringElement* pThis)
    {
        return pThis;
    }
    
    internal static unsafe IIOVector* AsVector(IIOVector* pThis)
    {
        return pThis;
    }
    
    /// <summary>
    /// Same header arithmetic as CStringCopyConstruct: header 16 bytes back, new string pointer 16
    /// bytes past the header ckf returns.
    /// </summary>
    internal static unsafe ATL.gh* CStringCopyConstructGh(ATL.gh* pThis, ATL.gh* strSrc)
    {
        ATL.CStringData* pData = (ATL.CStringData*)(*((int*)strSrc) - 16);
        *((int*)pThis) = (int)((sbyte*)ckf(pData) + 16);
        return pThis;
    }
    
    internal static unsafe ATL.rw* InitRw(ATL.rw* pThis)
    {
        *((int*)pThis) = 0;
        return pThis;
    }
    
    /// <summary>
    /// The count lives at byte 8. With fewer than 2 elements, the single pointer is stored inline
    /// at byte 4 and that slot's address is the beginning. With 2 or more, byte 4 holds a pointer
    /// to a heap array.
    /// </summary>
    internal static unsafe IUnknown** GetArrayBegin(vn* pThis)
    {
        sbyte* pBuffer;
        if ((*((int*)((sbyte*)pThis + 8)) < 2))
        {
            pBuffer = (sbyte*)pThis + 4;
        }
        else
        {
            pBuffer = (sbyte*)*((int*)((sbyte*)pThis + 4));
        }
        return ((IUnknown**)pBuffer);
    }
    
    /// <summary>
    /// End is the beginning plus count * 4. Count 1 gives pThis + 8, and count 3 with the array at
    /// 0x2000 gives 0x200C.
    /// </summary>
    internal static unsafe IUnknown** GetArrayEnd(vn* pThis)
    {
        sbyte* pBuffer;
        int _Count = *((int*)((sbyte*)pThis + 8));
        if ((_Count < 2))
        {
            pBuffer = _Count*4+(sbyte*)pThis+4;
        }
        else
        {
            pBuffer = (sbyte*)(_Count*4+*((int*)((sbyte*)pThis + 4)));
        }
        return ((IUnknown**)pBuffer);
    }
}
