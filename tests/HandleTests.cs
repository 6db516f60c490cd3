/*
 * Checks the native handle structures that hold managed SQL objects. A copy is independent:
 * setting a new object into the original leaves the copy holding the old one, and freeing resets
 * the handle. Also checks that DB wrappers expose their native pointers, and that ANSI string
 * conversion and conversion-buffer freeing behave as native callers expect.
 */
using System;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Xunit;

public unsafe class HandleTests
{
    [Fact]
    public void SqlObjectsLiveInNativeHandles()
    {
        SqlConnection first = new SqlConnection("Data Source=wells;Initial Catalog=WellLog");
        SqlConnection second = new SqlConnection();
        ConnectionHandle connection;
        ConnectionHandle connectionCopy;
        Module1.CreateConnectionHandle(&connection, first);
        // The copy is taken before the set, so it must keep the first connection.
        Module1.CopyConnectionHandle(&connectionCopy, &connection);
        Module1.SetConnectionForHandle(&connection, second);
        Assert.Same(second, Module1.GetConnectionFromHandle(&connection));
        Assert.Same(first, Module1.GetConnectionForHandle(&connectionCopy));
        Module1.FreeConnectionHandle(&connection);
        Module1.FreeConnectionHandle(&connectionCopy);
        // After freeing, the handle reads zero.
        Assert.Equal(IntPtr.Zero, connection.Handle);

        // Built without running a constructor; only its identity matters to the handle.
        SqlTransaction transaction = (SqlTransaction)FormatterServices.GetUninitializedObject(typeof(SqlTransaction));
        TransactionHandle transactionHandle;
        TransactionHandle transactionCopy;
        Module1.CreateTransactionHandle(&transactionHandle);
        // A freshly created transaction handle holds no object.
        Assert.Null(Module1.GetTransactionFromHandle(&transactionHandle));
        Module1.SetTransactionForHandle(&transactionHandle, transaction);
        Module1.CopyTransactionHandle(&transactionCopy, &transactionHandle);
        Assert.Same(transaction, Module1.GetTransactionForHandle(&transactionCopy));
        Module1.FreeTransactionHandle(&transactionHandle);
        Module1.FreeTransactionHandle(&transactionCopy);

        SqlDataReader reader = (SqlDataReader)FormatterServices.GetUninitializedObject(typeof(SqlDataReader));
        ReaderHandle readerHandle;
        ReaderHandle readerCopy;
        Module1.CreateReaderHandle(&readerHandle, reader);
        Module1.CopyReaderHandle(&readerCopy, &readerHandle);
        // Clearing the original to null leaves the copy's reader in place.
        Module1.SetReaderForHandle(&readerHandle, null);
        Assert.Null(Module1.GetReaderFromHandle(&readerHandle));
        Assert.Same(reader, Module1.GetReaderFromHandle(&readerCopy));
        Module1.FreeReaderHandle(&readerHandle);
        Module1.FreeReaderHandle(&readerCopy);

        DotNetSQLConnection nativeConnection;
        DbConnection dbConnection;
        // The wrapper only holds a pointer, which GetSqlConnectionHandle returns unchanged.
        dbConnection.Connection = &nativeConnection;
        DbTransaction dbTransaction;
        Assert.True(Module1.GetSqlConnectionHandle(&dbConnection) == &nativeConnection);
        // A freshly initialized transaction wrapper yields a null transaction handle.
        Assert.True(Module1.GetSqlTransactionHandle(Module1.InitDbTransaction(&dbTransaction)) == null);
    }

    [Fact]
    public void StringsConvertToNativeAnsiAndAreFreed()
    {
        StringConvA converted;
        Module1.AllocAnsiString(&converted, "Well 7/11-A");
        // The text reads back unchanged as a NUL-terminated ANSI string.
        Assert.Equal("Well 7/11-A", Marshal.PtrToStringAnsi(converted.Handle));
        Module1.FreeAnsiStringHandle(&converted);

        // The caller's fixed buffer is not the C library's to free: freeing it would abort the process.
        sbyte* fixedBuffer = stackalloc sbyte[16];
        Module1.FreeConversionBuffer(fixedBuffer, fixedBuffer, 16);
        // A heap buffer different from the fixed one is freed.
        Module1.FreeConversionBuffer((sbyte*)Module1.@new(64), fixedBuffer, 16);
    }
}
