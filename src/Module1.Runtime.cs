/*
 * Starts and stops a native runtime layer from managed code. StartModule runs when the assembly's
 * module loads: it builds a LanguageSupport context on the stack and always disposes it, while
 * InitializeModule and RunDefaultDomainInitialization set the shared static flags that the tests
 * read back. Functions to run at exit go into native arrays of function pointers whose begin and
 * end are stored encoded. _atexit_m appends to such an array under the value lock, and the exit
 * callbacks run each list in reverse, free it and release one level of lock depth. The rest
 * allocates and frees the ATL string manager, finds strings in resource tables and frees native
 * container storage, leaving the owning structures empty.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ATL;
using CrtImplementationDetails;

internal partial class Module1
{
    /// <summary>
    /// Count of loaded modules sharing this state; it reads 1 after a normal load and 0 after the
    /// last module unloads or a load fails.
    /// </summary>
    internal static int ActiveModuleCount;

    /// <summary>
    /// Guards RunDefaultDomainInitialization so that its per-process set-up runs only once.
    /// </summary>
    internal static bool PerProcessInitialized;

    internal static bool NativeInitialized;

    internal static bool NativeRuntimeStarted;

    internal static bool ModuleInitialized;

    internal static __scrt_native_startup_state __scrt_current_native_startup_state;

    /// <summary>
    /// Left at uint.MaxValue, __scrt_is_safe_for_managed_code reports true; set to 1, it reports
    /// false.
    /// </summary>
    internal static uint __scrt_native_dllmain_reason = uint.MaxValue;

    /// <summary>
    /// Begin and end of the per-process exit list, stored through EncodePointer and decoded before
    /// every use; end points one past the last registered function.
    /// </summary>
    internal static unsafe void* ExitListBegin;

    internal static unsafe void* ExitListEnd;

    /// <summary>
    /// Capacity of that list in entries, not its count: 32 after loading, and 0 once the list has
    /// run and been freed, which makes _exit_callback skip it.
    /// </summary>
    internal static ulong ExitListSize;

    /// <summary>
    /// Null before ConstructAtlStringManager runs and again after OnAtlModuleExit.
    /// </summary>
    internal static unsafe CAtlStringMgr* AtlStringManager;

    [ModuleInitializer]
    internal static unsafe void StartModule()
    {
        // The context lives on this frame, so the finally below disposes it before the pointer
        // goes out of scope, whether loading succeeded or threw.
        LanguageSupport m;
        CreateModuleContext(&m);
        try
        {
            LoadModuleSafely(&m);
        }
        finally
        {
            DisposeModuleContext(&m);
        }
    }

    /// <summary>
    /// The two flags at the end are set only after every earlier step has returned, so a failing
    /// step leaves ModuleInitialized false for this call.
    /// </summary>
    internal static unsafe void InitializeModule(LanguageSupport* m)
    {
        InitializeDefaultAppDomain(m);
        _initatexit_app_domain();
        RegisterUnloadEvents(m);
        ExitRegistered = 1;
        ModuleInitialized = true;
    }

    internal static void RunDefaultDomainInitialization()
    {
        if (PerProcessInitialized)
        {
            return;
        }
        _initatexit_m();
        InitializeAtlStringManager();
        // The flags and the startup state are set only after both steps above have returned.
        PerProcessInitialized = true;
        NativeInitialized = true;
        NativeRuntimeStarted = true;
        __scrt_current_native_startup_state = __scrt_native_startup_state.initialized;
    }

    /// <summary>
    /// U1 marshals the bool as a single byte for native callers; both methods here return true
    /// unconditionally.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasPerProcessState()
    {
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasNativeState()
    {
        return true;
    }

    /// <summary>
    /// Returns 0 on success and -1 when the value lock can't be taken; in that case the list is
    /// left untouched.
    /// </summary>
    internal static unsafe int _atexit_m(delegate*<void> func)
    {
        int result = -1;
        if (TryEnterValueLock())
        {
            try
            {
                void** begin = (void**)DecodePointer(ExitListBegin);
                void** end = (void**)DecodePointer(ExitListEnd);
                // Number of registered functions, from pointer subtraction in element units.
                ulong count = (ulong)(end - begin);
                // When the list is full, capacity doubles: the 33rd registration into a 32-entry
                // list reallocates room for 64. end is rebuilt from the new begin because
                // reallocation may move the block, while count keeps its value.
                if (count >= ExitListSize)
                {
                    ExitListSize = ExitListSize * 2uL;
                    begin = (void**)Marshal.ReAllocHGlobal(new IntPtr(begin), new IntPtr((long)ExitListSize * sizeof(void*))).ToPointer();
                    end = begin + count;
                }
                *end = func;
                // Both pointers are re-encoded after the write, and end moves one slot past the
                // new entry.
                ExitListBegin = EncodePointer(begin);
                ExitListEnd = EncodePointer(end + 1);
                result = 0;
            }
            finally
            {
                // Released in finally, so the lock is freed even if reallocation throws.
                ExitValueLock();
            }
        }
        return result;
    }

    internal static unsafe void _exit_callback()
    {
        // A zero capacity marks the list as already run, so a second call does nothing; after a
        // run, the size is cleared and one level of lock depth is released.
        if (ExitListSize != 0L)
        {
            RunExitList((void**)DecodePointer(ExitListBegin), (void**)DecodePointer(ExitListEnd));
            ExitListSize = 0uL;
            ReleaseLockDepth();
        }
    }

    /// <summary>
    /// Same steps for the app-domain list, with its own capacity field serving as the already-run
    /// mark.
    /// </summary>
    internal static unsafe void _app_exit_callback()
    {
        if (__exit_list_size_app_domain != 0L)
        {
            RunExitList((void**)DecodePointer(__onexitbegin_app_domain), (void**)DecodePointer(__onexitend_app_domain));
            __exit_list_size_app_domain = 0uL;
            ReleaseLockDepth();
        }
    }

    /// <summary>
    /// Calls the entries from last to first. With First, Middle, Last registered, end starts one
    /// past Last, and the pre-decrement yields Last, Middle, First, stopping once end drops below
    /// begin; an empty list calls nothing. The block at begin is then freed.
    /// </summary>
    internal static unsafe void RunExitList(void** begin, void** end)
    {
        while (--end >= begin)
        {
            ((delegate*<void>)*end)();
        }
        Marshal.FreeHGlobal(new IntPtr(begin));
    }

    internal static unsafe void ReleaseLastModule()
    {
        // Same call the tests make to return native startup to the uninitialized state.
        ExitCallbackHandler(null);
    }

    internal static unsafe void StoreValueLockHandle(object value)
    {
        // The handle keeps the object alive until ClearValueLockObject frees it.
        ValueLockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    internal static unsafe object GetValueLockObject()
    {
        // Null when no handle is stored.
        if (ValueLockHandle != null)
        {
            return GCHandle.FromIntPtr(new IntPtr(ValueLockHandle)).Target;
        }
        return null;
    }

    internal static unsafe void ClearValueLockObject()
    {
        // Call only while a handle is stored; the field is nulled afterwards so that
        // GetValueLockObject returns null.
        GCHandle.FromIntPtr(new IntPtr(ValueLockHandle)).Free();
        ValueLockHandle = null;
    }

    internal static unsafe void ConstructAtlStringManager()
    {
        // The fresh native block is zeroed before RegisterAtlExit runs; after an unload, the tests
        // find the pointer null, as OnAtlModuleExit leaves it.
        AtlStringManager = (CAtlStringMgr*)@new((ulong)sizeof(CAtlStringMgr));
        *AtlStringManager = default;
        RegisterAtlExit();
    }

    internal static unsafe void OnAtlModuleExit()
    {
        ReleaseStorage((ulong)AtlStringManager);
        AtlStringManager = null;
    }

    internal static void ThrowAtlException(int hr)
    {
        // The HRESULT becomes the exception's HResult, and the message is left to the default.
        throw new COMException(null, hr);
    }

    internal static unsafe ATLSTRINGRESOURCEIMAGE* GetStringResourceImage(HINSTANCE__* hInstance, HRSRC__* hResource, uint id)
    {
        // Returns null when the resource can't be loaded or locked.
        void* hGlobal = LoadResource(hInstance, hResource);
        if (hGlobal == null)
        {
            return null;
        }
        byte* pImage = (byte*)LockResource(hGlobal);
        if (pImage == null)
        {
            return null;
        }
        byte* pImageEnd = pImage + SizeofResource(hInstance, hResource);
        // A string resource block holds sixteen entries, each a 16-bit length followed by that
        // many UTF-16 characters, and the low four bits of the id give the position. For id 18,
        // iIndex is 2: the walk skips "A" (2 + 2 bytes) and an empty entry (2 bytes), then stops
        // at the third entry.
        uint iIndex = id & 15U;
        while (iIndex > 0U && pImage < pImageEnd)
        {
            pImage = pImage + sizeof(ushort) + ((ATLSTRINGRESOURCEIMAGE*)pImage)->nLength * sizeof(char);
            iIndex--;
        }
        // An empty entry counts as missing: in a three-entry block, id 17 lands on the empty entry
        // and id 19 walks past the end, so both return null.
        if (pImage >= pImageEnd || ((ATLSTRINGRESOURCEIMAGE*)pImage)->nLength == 0)
        {
            return null;
        }
        return (ATLSTRINGRESOURCEIMAGE*)pImage;
    }

    internal static void ThrowBadArrayLength()
    {
        // Raised when a count times the item size would pass 64 bits; the tests use counts one
        // past ulong.MaxValue divided by the item size.
        throw new OverflowException("The item count is too large for an array.");
    }

    internal static unsafe void* AllocateAligned(ulong size)
    {
        return @new(size);
    }

    internal static unsafe void ReleaseStorage(ulong p)
    {
        free((void*)p);
    }

    internal static unsafe void ReleaseStorage(std.NativeLargeBlock* m)
    {
        // Nulled after freeing, so the structure reads as empty.
        ReleaseStorage((ulong)m->Block);
        m->Block = null;
    }

    internal static unsafe void TidyTokenStorage(std.NativeTokenRecordData* m, std.NativeTokenRecordAllocator* _Al)
    {
        // Frees the array at First, then zeroes the whole record so that First, Last and End all
        // read null; the next three methods do the same.
        ReleaseStorage((ulong)m->First);
        *m = default;
    }

    internal static unsafe void TidyHandleBlockStorage(std.NativeHandleBlockData* m, std.NativeHandleBlockAllocator* _Al)
    {
        ReleaseStorage((ulong)m->First);
        *m = default;
    }

    internal static unsafe void TidyHandleRecordStorage(std.NativeHandleRecordData* m, std.NativeHandleRecordAllocator* _Al)
    {
        ReleaseStorage((ulong)m->First);
        *m = default;
    }

    internal static unsafe void TidyLargeRecord(std.NativeLargeRecord* m)
    {
        ReleaseStorage((ulong)m->First);
        *m = default;
    }

    internal static unsafe void DestroyTreeStorage(std.TreeStorage* m)
    {
        // Frees the node block and nulls Node, as the two methods after this one do for their own
        // structures.
        ReleaseStorage((ulong)m->Node);
        m->Node = null;
    }

    internal static unsafe void DestroyTreeScaffold(std.TreeScaffold* m)
    {
        ReleaseStorage((ulong)m->Node);
        m->Node = null;
    }

    internal static unsafe void DestroyTreeHead(std.TreeHead* m)
    {
        ReleaseStorage((ulong)m->Node);
        m->Node = null;
    }

    internal static unsafe void ReleaseStringBuffer(StringBuffer* m)
    {
        // A second release frees null, which the C library ignores.
        ReleaseStorage((ulong)m->Buffer);
        m->Buffer = null;
    }
}
