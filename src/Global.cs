/*
 * Declares handle and pointer wrapper structs plus empty marker types; several nest, so
 * DbConnection points to a DotNetSQLConnection, which holds a ConnectionHandle around a raw
 * IntPtr.
 */
using System;

internal struct ErrorMessageHandle
{
    /// <summary>
    /// A default ErrorMessageHandle holds IntPtr.Zero.
    /// </summary>
    internal IntPtr Handle;
}

internal struct ConnectionHandle
{
    internal IntPtr Handle;
}

internal struct TransactionHandle
{
    internal IntPtr Handle;
}

internal struct ReaderHandle
{
    internal IntPtr Handle;
}

internal struct StringConvA
{
    internal IntPtr Handle;
}

internal struct DotNetSQLConnection
{
    internal ConnectionHandle Connection;
}

internal struct DotNetSQLTransaction
{
    internal TransactionHandle Transaction;
}

/// <summary>
/// The pointer field is why the struct is marked unsafe; a default instance holds a null pointer.
/// </summary>
internal unsafe struct DbConnection
{
    internal DotNetSQLConnection* Connection;
}

internal unsafe struct DbTransaction
{
    internal DotNetSQLTransaction* Transaction;
}

internal unsafe struct StringBuffer
{
    internal void* Buffer;
}

internal struct StringHolder
{
    internal StringBuffer Buffer;
}

internal struct DbReader
{
}

internal struct DbFracManager
{
}

internal struct DbMeasurements
{
}

internal struct DbUtilities
{
}

internal struct ConnectionUnit
{
    internal struct __clr_placement_new_t
    {
    }
}

internal struct ReaderUnit
{
    internal struct __clr_placement_new_t
    {
    }
}

internal struct TransactionUnit
{
    internal struct __clr_placement_new_t
    {
    }
}

internal struct EWellLogControl
{
    internal struct WellLogItem
    {
    }
}

internal enum __scrt_native_startup_state
{
    /// <summary>
    /// The values are 0, 1 and 2 in declaration order, so a default-initialized field reads as
    /// uninitialized.
    /// </summary>
    uninitialized,
    initializing,
    initialized
}

internal struct HINSTANCE__
{
}

internal struct HRSRC__
{
}

internal struct tagVARIANT
{
}

internal struct _SYSTEMTIME
{
}

internal struct _RTL_CRITICAL_SECTION
{
}

internal struct _EXCEPTION_POINTERS
{
}

internal struct _s__ThrowInfo
{
}

internal struct __std_exception_data
{
}
