/*
 * Provides the native-side helpers of a mixed managed and native module. Most helpers keep a
 * managed SqlConnection, SqlTransaction, SqlDataReader or error-message string behind a GCHandle
 * whose IntPtr sits in the first 8 bytes of a native struct, and come as create, copy, get, set
 * and free sets that the caller must pair up. The file also has overflow-checked array allocators,
 * gzip and salted SHA-256 password helpers working on raw pointers, and the module start and
 * unload flow. That flow counts active modules, stores the current failure message in an
 * error-message handle, and runs exit callbacks at most once. It also keeps an encoded exit list
 * that rests on a lazily created lock object with a depth counter.
 */
using static System.Runtime.CompilerServices.RuntimeHelpers;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Diagnostics;
using ATL;
using CrtImplementationDetails;

using System.Threading;

#pragma warning disable 0169, 0414, 0649, 8600, 8602, 8603, 8605, 8618, 8625, 8714

internal partial class Module1
{
    /// <summary>
    /// Set to 1 with Interlocked.Exchange in OnModuleUnloading, so only the first unload
    /// notification that sees it at 0 runs the exit callback; ResetExitHandled sets it back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int ExitHandled;

    /// <summary>
    /// Each of the four Progress fields is set back to Progress.NotStarted by its own Reset method
    /// further down.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress PrimaryProgress;

    [FixedAddressValueType]
    internal static Progress SecondaryProgress;

    /// <summary>
    /// OnModuleUnloading does nothing while this is 0, so unload notifications before exit
    /// registration never decrement ActiveModuleCount.
    /// </summary>
    [FixedAddressValueType]
    internal static int ExitRegistered;

    [FixedAddressValueType]
    internal static bool IsUnloading;

    [FixedAddressValueType]
    internal static Progress PendingProgress;

    [FixedAddressValueType]
    internal static Progress CurrentProgress;

    /// <summary>
    /// End of the app-domain exit list, stored in EncodePointer form; _initatexit_app_domain sets
    /// it equal to the begin pointer, and that is how an empty list looks.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void* __onexitend_app_domain;

    /// <summary>
    /// Raw IntPtr value of a GCHandle to the lock object used by EnterValueLock and ExitValueLock;
    /// null means no lock object exists yet.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void* ValueLockHandle;

    /// <summary>
    /// Nesting count kept by IncrementLockDepth and DecrementLockDepth; when it falls back to 0 the
    /// lock object is cleared.
    /// </summary>
    [FixedAddressValueType]
    internal static int LockDepth;

    /// <summary>
    /// Capacity of the app-domain exit list in slots, not bytes: 256 bytes allocated divided by
    /// 8-byte pointer slots gives 32.
    /// </summary>
    [FixedAddressValueType]
    internal static ulong __exit_list_size_app_domain;

    /// <summary>
    /// Start of the app-domain exit list, kept in EncodePointer form, so it must go through
    /// DecodePointer before any use as an address.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void* __onexitbegin_app_domain;

    /// <summary>
    /// EncodePointer and DecodePointer are a Kernel32 pair: a value stored with EncodePointer only
    /// becomes a usable address again after DecodePointer, which is why the exit-list fields are
    /// written encoded.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    public static extern unsafe void* DecodePointer(void* _Ptr);

    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    [ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    public static extern unsafe void* EncodePointer(void* _Ptr);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe void _invalid_parameter_noinfo_noreturn();

    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe sbyte* lstrcpynA(sbyte* p0, sbyte* p1, int p2);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern int __CxxQueryExceptionSize();

    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe void* LocalFree(void* p0);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe int __CxxDetectRethrow(void* p0);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe void delete(void* p0, ulong p1);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe void delete(void* p0);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe void __std_exception_copy(__std_exception_data* p0, __std_exception_data* p1);

    [DllImport("msvcrt.dll", EntryPoint = "malloc")]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe void* @new(ulong p0);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe void DeleteSized(void* p0, ulong p1);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe void __std_exception_destroy(__std_exception_data* p0);

    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe sbyte* lstrcpyA(sbyte* p0, sbyte* p1);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe void FreeAnsiString(sbyte* p0);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe void* memmove(void* p0, void* p1, ulong p2);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe int EnterCriticalSectionWithSpin(_RTL_CRITICAL_SECTION* p0, uint p1, uint p2);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe CAtlComModule* GetComModuleHandle(CAtlComModule* p0);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe void InitComModule(CAtlComModule* p0);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe void TermComModule(CAtlComModule* p0);

    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe int WideCharToMultiByte(uint p0, uint p1, char* p2, int p3, sbyte* p4, int p5, sbyte* p6, int* p7);

    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe void* GetProcessHeap();

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe void free(void* p0);

    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe int HeapDestroy(void* p0);

    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe void* HeapAlloc(void* p0, uint p1, ulong p2);

    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe void* HeapReAlloc(void* p0, uint p1, void* p2, ulong p3);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe int* _errno();

    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern uint GetLastError();

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern void _invalid_parameter_noinfo();

    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe ulong HeapSize(void* p0, uint p1, void* p2);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe int strncpy_s(sbyte* p0, ulong p1, sbyte* p2, ulong p3);

    [DllImport("OLEAUT32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe int VariantTimeToSystemTime(double p0, _SYSTEMTIME* p1);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe void* _recalloc(void* p0, ulong p1, ulong p2);

    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe int HeapFree(void* p0, uint p1, void* p2);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe void* calloc(ulong p0, ulong p1);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe int vsprintf_s(sbyte* p0, ulong p1, sbyte* p2, sbyte* p3);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe int _vscprintf(sbyte* p0, sbyte* p1);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe ulong strnlen(sbyte* p0, ulong p1);

    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe HRSRC__* FindResourceW(HINSTANCE__* p0, char* p1, char* p2);

    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe void* LoadResource(HINSTANCE__* p0, HRSRC__* p1);

    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe HRSRC__* FindResourceExW(HINSTANCE__* p0, char* p1, char* p2, ushort p3);

    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe void* LockResource(void* p0);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe HINSTANCE__* GetBaseModuleInstance(CAtlBaseModule* p0, int p1);

    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe uint SizeofResource(HINSTANCE__* p0, HRSRC__* p1);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe void* AllocGlobalHandle(ulong p0);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern int _finite(double p0);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern int _isnan(double p0);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe void** __current_exception_context();

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern void terminate();

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe void** __current_exception();

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe void* _getFiberPtrId();

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern void _cexit();

    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern void Sleep(uint p0);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern void abort();

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern void __security_init_cookie();

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern void _Init_thread_wait_v2();

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern void _Init_thread_notify();

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern void _Init_thread_unlock();

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern void _Init_thread_lock();

    /// <summary>
    /// Reads the first 8 bytes of the DbConnection struct as a pointer; the struct's leading field
    /// must hold the DotNetSQLConnection address.
    /// </summary>
    internal static unsafe DotNetSQLConnection* GetSqlConnectionHandle(DbConnection* m)
    {
        return (DotNetSQLConnection*)(*(long*)m);
    }

    /// <summary>
    /// Same pattern as GetSqlConnectionHandle: the transaction struct's first 8 bytes are taken as
    /// the DotNetSQLTransaction pointer.
    /// </summary>
    internal static unsafe DotNetSQLTransaction* GetSqlTransactionHandle(DbTransaction* m)
    {
        return (DotNetSQLTransaction*)(*(long*)m);
    }

    /// <summary>
    /// Hands the same address to the tidy routine as both the data view and the allocator view,
    /// because the record's storage and allocator begin at the same place.
    /// </summary>
    internal static unsafe void DestroyTokenRecord(std.NativeTokenRecord* m)
    {
        TidyTokenStorage((std.NativeTokenRecordData*)m, (std.NativeTokenRecordAllocator*)m);
    }

    internal static unsafe void DestroyHandleBlock(std.NativeHandleBlock* m)
    {
        TidyHandleBlockStorage((std.NativeHandleBlockData*)m, (std.NativeHandleBlockAllocator*)m);
    }

    internal static unsafe void DestroyHandleRecord(std.NativeHandleRecord* m)
    {
        TidyHandleRecordStorage((std.NativeHandleRecordData*)m, (std.NativeHandleRecordAllocator*)m);
    }

    /// <summary>
    /// Copies s into an ANSI buffer from the global heap and stores its address in the first 8
    /// bytes of m; a null string gives a zero pointer. The buffer stays allocated until
    /// FreeAnsiStringHandle is called on the same struct.
    /// </summary>
    internal static unsafe StringConvA* AllocAnsiString(StringConvA* m, string s)
    {
        IntPtr p = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(s);
        *(long*)m = (long)p.ToPointer();
        return m;
    }

    /// <summary>
    /// Frees the buffer written by AllocAnsiString but leaves the stored 8-byte value as it was, so
    /// calling this twice on one struct frees the same address twice.
    /// </summary>
    internal static unsafe void FreeAnsiStringHandle(StringConvA* m)
    {
        IntPtr p = new IntPtr(*(long*)m);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(p);
    }

    /// <summary>
    /// Rebuilds the GCHandle from the stored IntPtr and returns its target as a string; this is the
    /// message that LoadModuleSafely places in ModuleLoadException.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe string GetErrorMessage(ErrorMessageHandle* m)
    {
        IntPtr p = new IntPtr(*(long*)m);
        GCHandle h = (GCHandle)p;
        return (String)h.Target;
    }

    /// <summary>
    /// After freeing the handle it writes 0 into the slot, so a later read of the struct finds no
    /// stale handle value.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreeErrorMessageHandle(ErrorMessageHandle* m)
    {
        IntPtr p = new IntPtr(*(long*)m);
        GCHandle h = (GCHandle)p;
        h.Free();
        *(long*)m = 0L;
    }

    /// <summary>
    /// Casts the handle target to SqlTransaction; if the handle was created empty, the result is
    /// null.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe SqlTransaction GetTransactionFromHandle(TransactionHandle* m)
    {
        IntPtr p = new IntPtr(*(long*)m);
        GCHandle h = (GCHandle)p;
        return (SqlTransaction)h.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeTransactionHandle(TransactionHandle* m)
    {
        IntPtr p = new IntPtr(*(long*)m);
        GCHandle h = (GCHandle)p;
        h.Free();
        *(long*)m = 0L;
    }

    /// <summary>
    /// Copy semantics: instead of sharing r's handle, a new GCHandle to the same SqlTransaction is
    /// allocated into m, so m and r must each be freed on their own and freeing one leaves the
    /// other usable.
    /// </summary>
    [SpecialName]
    internal static unsafe TransactionHandle* CopyTransactionHandle(TransactionHandle* m, TransactionHandle* r)
    {
        IntPtr p = new IntPtr(*(long*)r);
        IntPtr p1;
        GCHandle h = (GCHandle)p;
        p1 = (IntPtr)GCHandle.Alloc(h.Target);
        *(long*)m = (long)p1.ToPointer();
        return m;
    }

    /// <summary>
    /// Returns the SqlConnection that the handle in m points to, or null for a handle made by the
    /// parameterless CreateConnectionHandle.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe SqlConnection GetConnectionFromHandle(ConnectionHandle* m)
    {
        IntPtr p = new IntPtr(*(long*)m);
        GCHandle h = (GCHandle)p;
        return (SqlConnection)h.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreeConnectionHandle(ConnectionHandle* m)
    {
        IntPtr p = new IntPtr(*(long*)m);
        GCHandle h = (GCHandle)p;
        h.Free();
        *(long*)m = 0L;
    }

    /// <summary>
    /// Like CopyTransactionHandle, this allocates a second handle to the same connection, so each
    /// copy owns one handle and needs its own FreeConnectionHandle.
    /// </summary>
    [SpecialName]
    internal static unsafe ConnectionHandle* CopyConnectionHandle(ConnectionHandle* m, ConnectionHandle* r)
    {
        IntPtr p = new IntPtr(*(long*)r);
        IntPtr p1;
        GCHandle h = (GCHandle)p;
        p1 = (IntPtr)GCHandle.Alloc(h.Target);
        *(long*)m = (long)p1.ToPointer();
        return m;
    }

    /// <summary>
    /// The allocator lives at offset 0 of the pair, so the pair's address is returned unchanged
    /// under the allocator type.
    /// </summary>
    internal static unsafe std.NativeHandleRecordAllocator* GetHandleRecordAllocator(std.NativeHandleRecordPair* m)
    {
        return (std.NativeHandleRecordAllocator*)m;
    }

    internal static unsafe std.NativeHandleBlockAllocator* GetHandleBlockAllocator(std.NativeHandleBlockPair* m)
    {
        return (std.NativeHandleBlockAllocator*)m;
    }

    internal static unsafe std.NativeTokenRecordAllocator* GetTokenRecordAllocator(std.NativeTokenRecordPair* m)
    {
        return (std.NativeTokenRecordAllocator*)m;
    }

    /// <summary>
    /// Allocates raw, uninitialized storage for _Count items of 48 bytes each; no constructors run
    /// and no memory is zeroed.
    /// </summary>
    internal static unsafe std.NativeHandleRecordItem* AllocateHandleRecordItems(std.NativeHandleRecordAllocator* m, ulong _Count)
    {
        // The limit is the largest count whose product with 48 still fits in 64 bits
        // (18446744073709551615 / 48 = 384307168202282325), so the multiplication below cannot
        // wrap.
        if (_Count > 384307168202282325uL)
        {
            ThrowBadArrayLength();
        }
        // Example: 100 items need 4800 bytes and take the aligned path; 10 items need 480 bytes
        // and go to malloc.
        ulong p = _Count * 48uL;
        void* r;
        // Requests of 4096 bytes or more go through AllocateAligned, smaller non-zero ones through
        // @new, and a count of 0 returns null without allocating.
        if (p >= 4096uL)
        {
            r = AllocateAligned(p);
        }
        else if (p != 0L)
        {
            r = @new(p);
        }
        else
        {
            r = null;
        }
        return (std.NativeHandleRecordItem*)r;
    }

    /// <summary>
    /// Same scheme as AllocateHandleRecordItems: 48-byte items, the same overflow limit, the same
    /// 4096-byte split and null for zero.
    /// </summary>
    internal static unsafe std.NativeHandleBlockItem* AllocateHandleBlockItems(std.NativeHandleBlockAllocator* m, ulong _Count)
    {
        if (_Count > 384307168202282325uL)
        {
            ThrowBadArrayLength();
        }
        ulong p = _Count * 48uL;
        void* r;
        if (p >= 4096uL)
        {
            r = AllocateAligned(p);
        }
        else if (p != 0L)
        {
            r = @new(p);
        }
        else
        {
            r = null;
        }
        return (std.NativeHandleBlockItem*)r;
    }

    /// <summary>
    /// Items here are 40 bytes, so the limit is 18446744073709551615 / 40 = 461168601842738790; for
    /// example, 200 items need 8000 bytes and take the aligned path.
    /// </summary>
    internal static unsafe std.NativeTokenRecordItem* AllocateTokenRecordItems(std.NativeTokenRecordAllocator* m, ulong _Count)
    {
        if (_Count > 461168601842738790uL)
        {
            ThrowBadArrayLength();
        }
        ulong p = _Count * 40uL;
        void* r;
        if (p >= 4096uL)
        {
            r = AllocateAligned(p);
        }
        else if (p != 0L)
        {
            r = @new(p);
        }
        else
        {
            r = null;
        }
        return (std.NativeTokenRecordItem*)r;
    }

    internal static unsafe void delete(void* A_0, void* A_1, ConnectionUnit.__clr_placement_new_t A_2)
    {
    }

    internal static unsafe void FinalizeDbConnection(DbConnection* m)
    {
    }

    /// <summary>
    /// Replaces the target of the handle already stored in m; m must hold a live handle from
    /// CreateConnectionHandle, because no new handle is allocated here.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe ConnectionHandle* SetConnectionForHandle(ConnectionHandle* m, SqlConnection t)
    {
        IntPtr p = new IntPtr(*(long*)m);
        GCHandle h = (GCHandle)p;
        h.Target = t;
        return m;
    }

    /// <summary>
    /// Allocates a normal GCHandle that keeps t alive until FreeConnectionHandle, then stores its
    /// IntPtr in the first 8 bytes of m.
    /// </summary>
    internal static unsafe ConnectionHandle* CreateConnectionHandle(ConnectionHandle* m, SqlConnection t)
    {
        IntPtr p = (IntPtr)GCHandle.Alloc(t);
        *(long*)m = (long)p.ToPointer();
        return m;
    }

    /// <summary>
    /// Creates a handle with a null target, so SetConnectionForHandle can fill in the connection
    /// later without a new allocation.
    /// </summary>
    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe ConnectionHandle* CreateConnectionHandle(ConnectionHandle* m)
    {
        IntPtr p = (IntPtr)GCHandle.Alloc(null);
        *(long*)m = (long)p.ToPointer();
        return m;
    }

    /// <summary>
    /// Hands the whole block to ReleaseStorage in one call.
    /// </summary>
    internal static unsafe void DestroyLargeBlock(std.NativeLargeBlock* m)
    {
        ReleaseStorage(m);
    }

    internal static unsafe void DestroyVariantRange(tagVARIANT* _First, tagVARIANT* _Last, std.VariantAllocator* _Al)
    {
    }

    /// <summary>
    /// The first 8 bytes hold the buffer address; a zero address means nothing was allocated, and
    /// ReleaseStorage is then skipped.
    /// </summary>
    internal static unsafe void FreeVariantBuffer(std.VariantBuffer* m)
    {
        ulong p = (ulong)(*(long*)m);
        if (p != 0L)
        {
            ReleaseStorage(p);
        }
    }

    /// <summary>
    /// VARIANT items are 24 bytes, so the limit is 18446744073709551615 / 24 = 768614336404564650;
    /// 171 variants take 4104 bytes and already use the aligned path.
    /// </summary>
    internal static unsafe tagVARIANT* AllocateVariants(std.VariantAllocator* m, ulong _Count)
    {
        if (_Count > 768614336404564650uL)
        {
            ThrowBadArrayLength();
        }
        ulong p = _Count * 24uL;
        void* r;
        if (p >= 4096uL)
        {
            r = AllocateAligned(p);
        }
        else if (p != 0L)
        {
            r = @new(p);
        }
        else
        {
            r = null;
        }
        return (tagVARIANT*)r;
    }

    /// <summary>
    /// Only stores the result code; the struct is not otherwise initialized.
    /// </summary>
    internal static unsafe CAtlException* CreateAtlException(CAtlException* m, int hr)
    {
        m->m_hr = hr;
        return m;
    }

    /// <summary>
    /// Turns the calling thread's last Win32 error into an HRESULT-style code and throws it through
    /// ThrowAtlException.
    /// </summary>
    internal static void ThrowLastError()
    {
        uint error = GetLastError();

        uint hr;
        // Values that are 0 or negative when read as int are passed through as they are, so an
        // error of 0 yields a code of 0.
        if ((int)error <= 0)
        {
            hr = error;
        }
        else
        {
            // Positive errors keep their low 16 bits and get a fixed high word; for example, error
            // 5 becomes 5 | 2147942400 = 2147942405.
            hr = (error & 65535U) | 2147942400U;
        }
        ThrowAtlException((int)hr);
    }

    /// <summary>
    /// Registers OnAtlModuleExit with the managed atexit list, so it runs when that list is
    /// processed at exit.
    /// </summary>
    internal static unsafe void RegisterAtlExit()
    {
        _atexit_m(&OnAtlModuleExit);
    }

    internal static unsafe IAtlStringMgr* GetStringManager(CAtlStringMgr* m)
    {
        return (IAtlStringMgr*)m;
    }

    internal static unsafe void* GetStaticInitializerAddress(ATLImplementationDetails.CAtlStringMgrStaticInitializer* m)
    {
        return m;
    }

    internal static unsafe void InitializeAtlStringManager()
    {
        ConstructAtlStringManager();
    }

    /// <summary>
    /// Throws through the same ATL exception path as ThrowLastError, with a fixed HRESULT value.
    /// </summary>
    internal static void ThrowOutOfMemory()
    {
        ThrowAtlException(-2147024882);
    }

    /// <summary>
    /// Conversion code uses a fixed caller buffer first and a heap buffer only when needed; only a
    /// buffer different from the fixed one is freed, and the length argument is not used.
    /// </summary>
    internal static unsafe void FreeConversionBuffer(sbyte* pBuff, sbyte* pszFixedBuffer, int nFixedBufferLength)
    {
        if (pBuff != pszFixedBuffer)
        {
            free(pBuff);
        }
    }

    /// <summary>
    /// The checks run in order: an empty copy succeeds even with null pointers; then a null
    /// destination, a null source and a too-small destination each set errno, call the
    /// invalid-parameter handler and return that code.
    /// </summary>
    internal static unsafe int MemMoveSafe(void* _Destination, ulong _DestinationSize, void* _Source, ulong _SourceSize)
    {
        if (_SourceSize == 0L)
        {
            return 0;
        }
        // 22 is the C runtime EINVAL value; it is both stored in errno and returned, so callers
        // can check either one.
        if (_Destination == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }
        if (_Source == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }
        // A destination smaller than the source is refused with 34, the C runtime ERANGE value,
        // and nothing is copied; memmove below also copies correctly when the ranges overlap.
        if (_DestinationSize < _SourceSize)
        {
            *_errno() = 34;
            _invalid_parameter_noinfo();
            return 34;
        }
        memmove(_Destination, _Source, _SourceSize);
        return 0;
    }

    /// <summary>
    /// Returns null when the string block is not found; otherwise GetStringResourceImage looks up
    /// the single string inside the block.
    /// </summary>
    internal static unsafe ATLSTRINGRESOURCEIMAGE* FindStringResourceImage(HINSTANCE__* hInstance, uint id)
    {
        // Win32 string tables hold 16 strings per block and block numbers start at 1, so for id 35
        // the block is (35 >> 4) + 1 = 3.
        HRSRC__* hResource = FindResourceW(hInstance, (char*)(ushort)((id >> 4) + 1U), (char*)6L);
        if (hResource == null)
        {
            return null;
        }
        return GetStringResourceImage(hInstance, hResource, id);
    }

    /// <summary>
    /// Returns m unchanged; nothing is read from A_0.
    /// </summary>
    internal static unsafe DbFracManager* CopyFracManager(DbFracManager* m, DbFracManager* A_0)
    {
        return m;
    }

    internal static unsafe DbFracManager* InitFracManager(DbFracManager* m)
    {
        return m;
    }

    internal static unsafe void FinalizeFracManager(DbFracManager* m)
    {
    }

    /// <summary>
    /// Passes the record straight to TidyLargeRecord.
    /// </summary>
    internal static unsafe void DestroyLargeRecord(std.NativeLargeRecord* m)
    {
        TidyLargeRecord(m);
    }

    /// <summary>
    /// StringHolder and StringBuffer share a start address, so the holder is released through the
    /// buffer routine.
    /// </summary>
    internal static unsafe void ReleaseStringHolder(StringHolder* m)
    {
        ReleaseStringBuffer((StringBuffer*)m);
    }

    internal static unsafe void DestroyWellLogRange(EWellLogControl.WellLogItem* _First, EWellLogControl.WellLogItem* _Last, std.WellLogItemAllocator* _Al)
    {
    }

    /// <summary>
    /// Same 40-byte scheme as AllocateTokenRecordItems: the same overflow limit, the same 4096-byte
    /// split and null for zero.
    /// </summary>
    internal static unsafe EWellLogControl.WellLogItem* AllocateWellLogItems(std.WellLogItemAllocator* m, ulong _Count)
    {
        if (_Count > 461168601842738790uL)
        {
            ThrowBadArrayLength();
        }
        ulong p = _Count * 40uL;
        void* r;
        if (p >= 4096uL)
        {
            r = AllocateAligned(p);
        }
        else if (p != 0L)
        {
            r = @new(p);
        }
        else
        {
            r = null;
        }
        return (EWellLogControl.WellLogItem*)r;
    }

    internal static unsafe DbMeasurements* CopyMeasurements(DbMeasurements* m, DbMeasurements* A_0)
    {
        return m;
    }

    internal static unsafe DbMeasurements* InitMeasurements(DbMeasurements* m)
    {
        return m;
    }

    internal static unsafe void FinalizeMeasurements(DbMeasurements* m)
    {
    }

    /// <summary>
    /// The first and second tree owners below all reduce to the same three shared routines, through
    /// a cast to the common tree type.
    /// </summary>
    internal static unsafe void DestroyFirstTreeStorage(std.FirstTreeStorageOwner* m)
    {
        DestroyTreeStorage((std.TreeStorage*)m);
    }

    internal static unsafe void DestroyFirstTreeScaffold(std.FirstTreeScaffoldOwner* m)
    {
        DestroyTreeScaffold((std.TreeScaffold*)m);
    }

    internal static unsafe void DestroyFirstTreeHead(std.FirstTreeHeadOwner* m)
    {
        DestroyTreeHead((std.TreeHead*)m);
    }

    internal static unsafe void DestroySecondTreeStorage(std.SecondTreeStorageOwner* m)
    {
        DestroyTreeStorage((std.TreeStorage*)m);
    }

    internal static unsafe void DestroySecondTreeScaffold(std.SecondTreeScaffoldOwner* m)
    {
        DestroyTreeScaffold((std.TreeScaffold*)m);
    }

    internal static unsafe void DestroySecondTreeHead(std.SecondTreeHeadOwner* m)
    {
        DestroyTreeHead((std.TreeHead*)m);
    }

    internal static unsafe void delete(void* A_0, void* A_1, ReaderUnit.__clr_placement_new_t A_2)
    {
    }

    internal static unsafe void FinalizeDbReader(DbReader* m)
    {
    }

    /// <summary>
    /// Returns the SqlDataReader held by the handle, or null if the handle was created empty.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe SqlDataReader GetReaderFromHandle(ReaderHandle* m)
    {
        IntPtr p = new IntPtr(*(long*)m);
        GCHandle h = (GCHandle)p;
        return (SqlDataReader)h.Target;
    }

    /// <summary>
    /// Retargets the existing handle in place; m must already hold a live handle.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe ReaderHandle* SetReaderForHandle(ReaderHandle* m, SqlDataReader t)
    {
        IntPtr p = new IntPtr(*(long*)m);
        GCHandle h = (GCHandle)p;
        h.Target = t;
        return m;
    }

    /// <summary>
    /// Frees the handle and zeroes the slot; the reader object is not closed here.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeReaderHandle(ReaderHandle* m)
    {
        IntPtr p = new IntPtr(*(long*)m);
        GCHandle h = (GCHandle)p;
        h.Free();
        *(long*)m = 0L;
    }

    /// <summary>
    /// Allocates a separate handle to the same reader, so each copy must be freed separately.
    /// </summary>
    [SpecialName]
    internal static unsafe ReaderHandle* CopyReaderHandle(ReaderHandle* m, ReaderHandle* r)
    {
        IntPtr p = new IntPtr(*(long*)r);
        IntPtr p1;
        GCHandle h = (GCHandle)p;
        p1 = (IntPtr)GCHandle.Alloc(h.Target);
        *(long*)m = (long)p1.ToPointer();
        return m;
    }

    /// <summary>
    /// The normal GCHandle keeps the reader alive until FreeReaderHandle is called.
    /// </summary>
    internal static unsafe ReaderHandle* CreateReaderHandle(ReaderHandle* m, SqlDataReader t)
    {
        IntPtr p = (IntPtr)GCHandle.Alloc(t);
        *(long*)m = (long)p.ToPointer();
        return m;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe ReaderHandle* CreateReaderHandle(ReaderHandle* m)
    {
        IntPtr p = (IntPtr)GCHandle.Alloc(null);
        *(long*)m = (long)p.ToPointer();
        return m;
    }

    internal static unsafe void delete(void* A_0, void* A_1, TransactionUnit.__clr_placement_new_t A_2)
    {
    }

    /// <summary>
    /// Zeroing the first 8 bytes gives the transaction an empty native handle pointer until one is
    /// assigned.
    /// </summary>
    internal static unsafe DbTransaction* InitDbTransaction(DbTransaction* m)
    {
        *(long*)m = 0L;
        return m;
    }

    [SecuritySafeCritical]
    internal static unsafe SqlConnection GetConnectionForHandle(ConnectionHandle* m)
    {
        IntPtr p = new IntPtr(*(long*)m);
        GCHandle h = (GCHandle)p;
        return (SqlConnection)h.Target;
    }

    [SecuritySafeCritical]
    internal static unsafe SqlTransaction GetTransactionForHandle(TransactionHandle* m)
    {
        IntPtr p = new IntPtr(*(long*)m);
        GCHandle h = (GCHandle)p;
        return (SqlTransaction)h.Target;
    }

    /// <summary>
    /// Changes the target of the existing handle; no new handle is allocated, so m must have been
    /// created first.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe TransactionHandle* SetTransactionForHandle(TransactionHandle* m, SqlTransaction t)
    {
        IntPtr p = new IntPtr(*(long*)m);
        GCHandle h = (GCHandle)p;
        h.Target = t;
        return m;
    }

    /// <summary>
    /// Allocates a handle that keeps t alive and stores its IntPtr in the first 8 bytes of m.
    /// </summary>
    internal static unsafe TransactionHandle* CreateTransactionHandle(TransactionHandle* m, SqlTransaction t)
    {
        IntPtr p = (IntPtr)GCHandle.Alloc(t);
        *(long*)m = (long)p.ToPointer();
        return m;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe TransactionHandle* CreateTransactionHandle(TransactionHandle* m)
    {
        IntPtr p = (IntPtr)GCHandle.Alloc(null);
        *(long*)m = (long)p.ToPointer();
        return m;
    }

    internal static unsafe DbUtilities* CopyUtilities(DbUtilities* m, DbUtilities* A_0)
    {
        return m;
    }

    internal static unsafe DbUtilities* AssignUtilities(DbUtilities* m, DbUtilities* A_0)
    {
        return m;
    }

    /// <summary>
    /// Compresses nInputLen bytes into gzip format. *nOutputLen holds the buffer capacity on entry
    /// and the full compressed length on return. The method returns 0 on success and -1 if anything
    /// throws.
    /// </summary>
    internal static unsafe int GzipCompress(byte* pInput, int nInputLen, byte* pOutput, int* nOutputLen)
    {
        int nBufferLen;
        int nCompressedLen;
        try
        {
            byte[] pInputBytes = new byte[nInputLen];
            System.Runtime.InteropServices.Marshal.Copy(new IntPtr(pInput), pInputBytes, 0, nInputLen);
            MemoryStream pMemoryStream = new MemoryStream();
            // Closing the GZipStream writes the final gzip data and closes the MemoryStream;
            // ToArray still works on a closed MemoryStream, so the order here is needed.
            GZipStream pStream = new GZipStream(pMemoryStream, CompressionMode.Compress);
            pStream.Write(pInputBytes, 0, pInputBytes.Length);
            pStream.Close();
            byte[] pOutputBytes = pMemoryStream.ToArray();
            nCompressedLen = pOutputBytes.Length;
            nBufferLen = *nOutputLen;
            int nCopyBytes;
            // Copies at most the caller's capacity but then reports the full length; for example,
            // a 100-byte buffer and 140 compressed bytes copy 100 bytes and set *nOutputLen to
            // 140, which lets the caller detect truncation.
            if (nBufferLen >= nCompressedLen)
            {
                nCopyBytes = nCompressedLen;
            }
            else
            {
                nCopyBytes = nBufferLen;
            }
            System.Runtime.InteropServices.Marshal.Copy(pOutputBytes, 0, new IntPtr(pOutput), nCopyBytes);
            *nOutputLen = pOutputBytes.Length;
            pMemoryStream.Close();
        }
        catch (Exception)
        {
            return -1;
        }
        return 0;
    }

    /// <summary>
    /// Decompresses gzip input into pOutput. *nOutputLen is the capacity on entry and the full
    /// decompressed size on return, and any exception, such as bad gzip data, gives -1.
    /// </summary>
    internal static unsafe int GzipDecompress(byte* pInput, int nInputLen, byte* pOutput, int* nOutputLen)
    {
        try
        {
            byte[] pInputBytes = new byte[nInputLen];
            System.Runtime.InteropServices.Marshal.Copy(new IntPtr(pInput), pInputBytes, 0, nInputLen);
            MemoryStream pMemoryStream = new MemoryStream(pInputBytes);
            GZipStream pStream = new GZipStream(pMemoryStream, CompressionMode.Decompress);
            MemoryStream pOutputStream = new MemoryStream();
            // Decompresses the whole stream into memory first, so the full size is known even when
            // the caller's buffer is smaller.
            pStream.CopyTo(pOutputStream);
            byte[] pOutputBytes = pOutputStream.ToArray();
            int nDecompressedLen = pOutputBytes.Length;
            int nBufferLen = *nOutputLen;
            int nCopyBytes;
            if (nBufferLen >= nDecompressedLen)
            {
                nCopyBytes = nDecompressedLen;
            }
            else
            {
                nCopyBytes = nBufferLen;
            }
            // As in GzipCompress, only min(capacity, size) bytes are copied, but the reported
            // length is the full size; a result larger than the capacity means the output was cut
            // short.
            System.Runtime.InteropServices.Marshal.Copy(pOutputBytes, 0, new IntPtr(pOutput), nCopyBytes);
            *nOutputLen = nDecompressedLen;
            pStream.Close();
            pMemoryStream.Close();
        }
        catch (Exception)
        {
            return -1;
        }
        return 0;
    }

    /// <summary>
    /// Produces Base64 of salt(8) + date(8) + hash(32) = 48 bytes, which is 64 characters. The hash
    /// is SHA-256 applied 1000 times to password, salt and date. Empty salt or date arrays are
    /// generated here; shorter non-empty ones throw; only the first 8 bytes of longer ones are
    /// used.
    /// </summary>
    internal static string HashPasswordWithSalt(string password, byte[] salt, byte[] date)
    {
        // An empty salt is replaced by 8 random bytes, so two calls with the same password give
        // different outputs unless the caller passes the salt back in, as VerifyStoredPassword
        // does.
        if (salt.Length == 0)
        {
            salt = new byte[8];
            new RNGCryptoServiceProvider().GetBytes(salt);
        }
        else if (salt.Length < 8)
        {
            throw new ArgumentException("Salt must be at least 8 bytes");
        }

        if (date.Length == 0)
        {
            // An empty date becomes today's local date as eight ASCII digits in yyyyMMdd form;
            // IsPasswordExpired later parses these exact bytes.
            string formattedDate = DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
            date = new byte[8];
            int i = 0;
            do
            {
                // Each digit character is below 128, so the byte cast keeps its ASCII value.
                byte b = (byte)formattedDate[i];
                date[i] = b;
                i++;
            }
            while (i < 8);
        }
        else if (date.Length < 8)
        {
            throw new ArgumentException("Date must be at least 8 bytes");
        }

        byte[] passwordBytes = System.Text.Encoding.UTF8.GetBytes(password);
        int passwordLength = passwordBytes.Length;
        // Layout of the first hash input: UTF-8 password bytes, then 8 salt bytes, then 8 date
        // bytes.
        byte[] saltedBytes = new byte[passwordLength + 16];
        Array.Copy(passwordBytes, saltedBytes, passwordLength);
        Array.Copy(salt, 0, saltedBytes, passwordBytes.Length, 8);
        Array.Copy(date, 0, saltedBytes, passwordBytes.Length + 8, 8);

        SHA256Managed s256 = new SHA256Managed();
        // Each round hashes the previous round's 32-byte output, so only the first round sees the
        // password, salt and date directly.
        uint iterations = 1000u;
        do
        {
            saltedBytes = s256.ComputeHash(saltedBytes);
            // Adding uint.MaxValue wraps around and subtracts 1: 1000 + 4294967295 wraps to 999,
            // so the loop runs exactly 1000 times.
            iterations = iterations + uint.MaxValue;
        }
        while (iterations > 0);

        // Salt and date are stored in clear in front of the hash so verification and expiry checks
        // can read them back.
        byte[] allBytes = new byte[saltedBytes.Length + 16];
        Array.Copy(salt, allBytes, 8);
        Array.Copy(date, 0, allBytes, 8, 8);
        Array.Copy(saltedBytes, 0, allBytes, 16, saltedBytes.Length);
        return Convert.ToBase64String(allBytes);
    }

    /// <summary>
    /// Returns 1 when the password matches the stored string and 0 otherwise. The first 16 decoded
    /// bytes give the salt and date, the hash is rebuilt with them, and whole strings are compared.
    /// </summary>
    internal static unsafe int VerifyStoredPassword(sbyte* pszStored, sbyte* pszPassword)
    {
        string fullB64 = new string(pszStored);
        string password = new string(pszPassword);
        byte[] fullbyteArray = new byte[fullB64.Length];
        byte[] saltBytes = new byte[8];
        byte[] dateBytes = new byte[8];

        // Invalid Base64 makes FromBase64String throw, and fewer than 16 decoded bytes make the
        // Array.Copy calls throw; neither is caught here.
        fullbyteArray = Convert.FromBase64String(fullB64);
        Array.Copy(fullbyteArray, saltBytes, 8);
        Array.Copy(fullbyteArray, 8, dateBytes, 0, 8);

        // The salt and date passed in are both 8 bytes long, so HashPasswordWithSalt neither
        // generates new ones nor throws, and its output starts with the same 16 bytes as the
        // stored value.
        string checkPwd1 = HashPasswordWithSalt(password, saltBytes, dateBytes);

        // Because the prefixes match, the string comparison in effect compares the two 32-byte
        // hashes.
        if (fullB64 == checkPwd1)
        {
            return 1;
        }
        else
        {
            return 0;
        }
    }

    /// <summary>
    /// Returns 1 when the stored date plus nExpiryDays lies before the current local time, and 0
    /// otherwise.
    /// </summary>
    internal static unsafe int IsPasswordExpired(sbyte* pszStored, int nExpiryDays)
    {
        byte[] dateBytes;
        string fullB64 = new string(pszStored);
        byte[] fullbyteArray = new byte[fullB64.Length];
        dateBytes = new byte[8];

        DateTime dt1, dt2;
        dt2 = new DateTime(0);

        fullbyteArray = Convert.FromBase64String(fullB64);
        // Bytes 8 to 15 of the decoded value are the yyyyMMdd digits written by
        // HashPasswordWithSalt.
        Array.Copy(fullbyteArray, 8, dateBytes, 0, 8);

        // ParseExact throws on bytes that are not a valid yyyyMMdd date; the parsed value is
        // midnight of that day.
        dt2 = DateTime.ParseExact(System.Text.Encoding.UTF8.GetString(dateBytes), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
        dt1 = System.DateTime.Now;
        // With nExpiryDays of 90, the result becomes 1 from midnight 90 days after the stored day
        // onward; 0 days expires at the stored day's own midnight, which has already passed, and a
        // negative value shifts the limit earlier.
        return dt2.AddDays((double)nExpiryDays) < dt1 ? 1 : 0;
    }

    /// <summary>
    /// Reports a second failure that happened while cleaning up after the first one, and keeps both
    /// exceptions.
    /// </summary>
    internal static void ThrowHandlerException(Exception innerException, Exception nestedException)
    {
        throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowModuleLoadException(string errorMessage)
    {
        throw new ModuleLoadException(errorMessage);
    }

    internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
    {
        throw new ModuleLoadException(errorMessage, innerException);
    }

    /// <summary>
    /// Handlers added here are called by the module uninitializer at unload; RegisterUnloadEvents
    /// uses this to attach OnModuleUnloading.
    /// </summary>
    internal static void AddUnloadHandler(EventHandler handler)
    {
        ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    /// <summary>
    /// Returns false while the native entry reason is 0 or 1, the Win32 process-detach and
    /// process-attach codes, and true for any other value.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code()
    {
        switch (__scrt_native_dllmain_reason)
        {
        case 0u:
        case 1u:
            return false;
        }
        return true;
    }

    /// <summary>
    /// The argument is ignored and the method always returns 0; GC.KeepAlive gets a constant, not
    /// the cookie.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe int KeepCookieAlive(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    /// <summary>
    /// True while per-process state exists but is not yet initialized, or while native state
    /// exists, is not initialized and its startup state is still uninitialized.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    [SecuritySafeCritical]
    internal static bool IsNativeStartupActive()
    {
        return (HasPerProcessState() && !PerProcessInitialized) || (HasNativeState() && !NativeInitialized && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsModuleInitialized()
    {
        return ModuleInitialized;
    }

    /// <summary>
    /// The Reset methods put one flag or progress field back to its starting value so the start and
    /// unload sequence can run again from a clean state.
    /// </summary>
    internal static void ResetExitRegistered()
    {
        ExitRegistered = 0;
    }

    internal static void ResetExitHandled()
    {
        ExitHandled = 0;
    }

    internal static void ResetIsUnloading()
    {
        IsUnloading = false;
    }

    internal static void ResetPendingProgress()
    {
        PendingProgress = Progress.NotStarted;
    }

    internal static void ResetPrimaryProgress()
    {
        PrimaryProgress = Progress.NotStarted;
    }

    internal static void ResetCurrentProgress()
    {
        CurrentProgress = Progress.NotStarted;
    }

    internal static void ResetSecondaryProgress()
    {
        SecondaryProgress = Progress.NotStarted;
    }

    /// <summary>
    /// Sets the failure message before the step, so if default-domain initialization throws,
    /// LoadModuleSafely reports this text.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe void InitializeDefaultAppDomain(LanguageSupport* m)
    {
        SetErrorMessage((ErrorMessageHandle*)m, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        RunDefaultDomainInitialization();
    }

    /// <summary>
    /// Sets the failure message before the handler is attached, so a failure in AddUnloadHandler is
    /// reported with this text.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void RegisterUnloadEvents(LanguageSupport* m)
    {
        SetErrorMessage((ErrorMessageHandle*)m, "The C++ module failed to load during registration for the unload events.\n");
        AddUnloadHandler(OnModuleUnloading);
    }

    [SecurityCritical]
    internal static void RunAppExitCallback()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Runs the exit callbacks, then clears the per-process flag. The native runtime is shut down
    /// with _cexit and its startup state reset only if it was started. The native flag is cleared
    /// last, and the method always returns 0.
    /// </summary>
    [SecurityCritical]
    internal static unsafe int ExitCallbackHandler(void* cookie)
    {
        _exit_callback();
        PerProcessInitialized = false;
        if (NativeRuntimeStarted)
        {
            _cexit();
            __scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
            NativeRuntimeStarted = false;
        }
        NativeInitialized = false;
        return 0;
    }

    /// <summary>
    /// Unload handler: does nothing until exit has been registered, and the Exchange lets only one
    /// notification run the rest.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [PrePrepareMethod]
    [SecurityCritical]
    internal static void OnModuleUnloading(object sender, EventArgs e)
    {
        if (ExitRegistered != 0)
        {
            // Exchange returns the previous value, so only the caller that finds 0 continues;
            // later or concurrent calls see 1 and return.
            if (Interlocked.Exchange(ref ExitHandled, 1) == 0)
            {
                // The decrement and the zero test happen in one atomic step, so exactly one module
                // sees the count reach zero and calls ReleaseLastModule after its own exit
                // callback has run.
                bool isLastModule = Interlocked.Decrement(ref ActiveModuleCount) == 0;
                RunAppExitCallback();
                if (isLastModule)
                {
                    ReleaseLastModule();
                }
            }
        }
    }

    /// <summary>
    /// Undoes the count taken in LoadModuleSafely after a failed load, using the same sequence as
    /// OnModuleUnloading but without the ExitHandled guard.
    /// </summary>
    [ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void HandleLoadFailure(LanguageSupport* m, Exception innerException)
    {
        try
        {
            bool isLastModule = Interlocked.Decrement(ref ActiveModuleCount) == 0;
            RunAppExitCallback();
            if (isLastModule)
            {
                ReleaseLastModule();
            }
        }
        catch (System.Exception ex)
        {
            // An exception during cleanup is wrapped together with the original load exception, so
            // neither is lost.
            ThrowHandlerException(innerException, ex);
        }
    }

    /// <summary>
    /// Allocates an empty GCHandle for the error message; it must exist before any SetErrorMessage
    /// call, which assumes a live handle in the slot.
    /// </summary>
    [SecurityCritical]
    internal static unsafe LanguageSupport* CreateModuleContext(LanguageSupport* m)
    {
        CreateErrorMessageHandle((ErrorMessageHandle*)m);
        return m;
    }

    [SecurityCritical]
    internal static unsafe void DisposeModuleContext(LanguageSupport* m)
    {
        FreeErrorMessageHandle((ErrorMessageHandle*)m);
    }

    /// <summary>
    /// Counts the module, then initializes it. On failure it undoes the count only if the count was
    /// taken, and throws ModuleLoadException with the last message set by a start step.
    /// </summary>
    [ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void LoadModuleSafely(LanguageSupport* m)
    {
        bool isCounted = false;
        // The empty try with work in finally is a constrained region: the finally body cannot be
        // cut off by a thread abort, so the increment and isCounted always change together.
        PrepareConstrainedRegions();
        try
        {
            SetErrorMessage((ErrorMessageHandle*)(m), "The C++ module failed to load.\n");
            PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref ActiveModuleCount);
                isCounted = true;
            }
            // Later start steps overwrite the message before they run, so the text reported on
            // failure names the step that failed.
            InitializeModule(m);
        }
        catch (System.Exception ex)
        {
            // If the failure came before the increment, skipping HandleLoadFailure keeps
            // ActiveModuleCount from being decremented twice.
            if (isCounted)
            {
                HandleLoadFailure(m, ex);
            }
            ThrowModuleLoadException(GetErrorMessage((ErrorMessageHandle*)m), ex);
        }
    }

    /// <summary>
    /// Changes the target of the existing handle; the slot must already hold a handle from
    /// CreateErrorMessageHandle.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe ErrorMessageHandle* SetErrorMessage(ErrorMessageHandle* m, string t)
    {
        IntPtr p = new IntPtr(*(long*)m);
        GCHandle h = (GCHandle)p;
        h.Target = t;
        return m;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe ErrorMessageHandle* CreateErrorMessageHandle(ErrorMessageHandle* m)
    {
        IntPtr p = (IntPtr)GCHandle.Alloc(null);
        *(long*)m = (long)p.ToPointer();
        return m;
    }

    /// <summary>
    /// Returns the boxed GCHandle rebuilt from ValueLockHandle, or null when no handle is stored.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe ValueType GetValueLockHandle()
    {
        if (ValueLockHandle != null)
        {
            IntPtr p = new IntPtr(ValueLockHandle);
            return (ValueType)GCHandle.FromIntPtr(p);
        }
        return null;
    }

    /// <summary>
    /// Clears the field before StoreValueLockHandle runs, so the old handle value is not visible
    /// during the store.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void SetValueLockHandle(object value)
    {
        ValueLockHandle = null;
        StoreValueLockHandle(value);
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasValueLockHandle()
    {
        return GetValueLockObject() != null;
    }

    /// <summary>
    /// The first entry creates the lock object and resets the depth to 0; each call, the first
    /// included, then adds 1, so after one call the depth is 1.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void IncrementLockDepth()
    {
        if (!HasValueLockHandle())
        {
            SetValueLockHandle(new object());
            LockDepth = 0;
        }
        LockDepth = LockDepth + 1;
    }

    /// <summary>
    /// No check for going below zero: the depth goes to 0 and the lock object is cleared only when
    /// calls are balanced with IncrementLockDepth.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void DecrementLockDepth()
    {
        LockDepth = LockDepth - 1;
        if (LockDepth == 0)
        {
            ClearValueLockObject();
        }
    }

    /// <summary>
    /// Monitor.Enter and Exit must be called on the same lock object, so GetValueLockObject must
    /// keep returning the same object between the two calls.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void EnterValueLock()
    {
        Monitor.Enter(GetValueLockObject());
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ExitValueLock()
    {
        Monitor.Exit(GetValueLockObject());
    }

    /// <summary>
    /// Enters the monitor only if a lock object exists and reports whether it did; TryExitValueLock
    /// uses the same test, so the two stay paired.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryEnterValueLock()
    {
        bool result = false;
        if (HasValueLockHandle())
        {
            EnterValueLock();
            result = true;
        }
        return result;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryExitValueLock()
    {
        bool result = false;
        if (HasValueLockHandle())
        {
            ExitValueLock();
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Always raises the depth, even when the lock object then turns out to be missing; callers
    /// that get false still hold one depth step.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryEnterLockDepth()
    {
        IncrementLockDepth();
        return HasValueLockHandle();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void ReleaseLockDepth()
    {
        DecrementLockDepth();
    }

    /// <summary>
    /// Creates the exit list: 256 bytes from the global heap, with begin and end both set to the
    /// encoded start, which marks the list empty. It returns 1 on success, and 0 without allocating
    /// when no lock object exists.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe int _initatexit_m()
    {
        int result = 0;
        if (TryEnterLockDepth())
        {
            IntPtr pvMem = System.Runtime.InteropServices.Marshal.AllocHGlobal(256);
            ExitListBegin = EncodePointer(pvMem.ToPointer());
            ExitListEnd = ExitListBegin;
            // 32 slots of 8-byte pointers fill the 256 bytes allocated above.
            ExitListSize = 32uL;
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Same setup for the app-domain list, except that the result is 1 whether or not the lock
    /// check succeeded and the list was allocated.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe int _initatexit_app_domain()
    {
        if (TryEnterLockDepth())
        {
            IntPtr pvMem = System.Runtime.InteropServices.Marshal.AllocHGlobal(256);
            __onexitbegin_app_domain = EncodePointer(pvMem.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32uL;
        }
        return 1;
    }

    /// <summary>
    /// Uses ThisModule's module, so tokens resolved through this handle are looked up in this
    /// module's metadata.
    /// </summary>
    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        return typeof(ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// Treats the pointer value as a metadata method token, resolves it in this module and returns
    /// the method's native entry point.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
    {
        ModuleHandle moduleHandle = GetThisModuleHandle();
        // The token sits in the low 32 bits of the pointer value; the cast to int keeps only those
        // bits.
        RuntimeMethodHandle methodHandle = moduleHandle.ResolveMethodHandle((int)(nint)methodToken);
        IntPtr functionPointer = methodHandle.GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }
}
