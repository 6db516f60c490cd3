/*
 * Checks the native storage helpers. Item allocators return null for zero items and throw
 * OverflowException when count times item size would pass 64 bits; the thresholds imply items of
 * 48, 48, 40, 40 and 24 bytes. Each destroy or release helper frees its block and nulls the
 * pointers it owns. MemMoveSafe returns 0 on success and an error code otherwise, and
 * ResolveMethodPointer turns a method's metadata token into a callable pointer.
 */
using System;
using System.Reflection;
using Xunit;

public unsafe class NativeStorageTests
{
    [Fact]
    public void ItemArraysAreAllocatedSmallOrLargeAndTooManyAreRefused()
    {
        std.NativeHandleRecordItem* small = Module1.AllocateHandleRecordItems(null, 2);
        std.NativeHandleRecordItem* large = Module1.AllocateHandleRecordItems(null, 100);
        Assert.True(small != null && large != null);
        ((byte*)large)[4799] = 1;
        // Zero items allocate nothing and return null.
        Assert.True(Module1.AllocateHandleRecordItems(null, 0) == null);
        Module1.ReleaseStorage((ulong)small);
        Module1.ReleaseStorage((ulong)large);

        // One item more than ulong.MaxValue / 48 makes the byte count overflow, so the allocation
        // is refused instead of wrapping.
        Assert.Throws<OverflowException>(() => { Module1.AllocateHandleRecordItems(null, ulong.MaxValue / 48 + 1); });
        Assert.Throws<OverflowException>(() => { Module1.AllocateHandleBlockItems(null, ulong.MaxValue / 48 + 1); });
        Assert.Throws<OverflowException>(() => { Module1.AllocateTokenRecordItems(null, ulong.MaxValue / 40 + 1); });
        Assert.Throws<OverflowException>(() => { Module1.AllocateWellLogItems(null, ulong.MaxValue / 40 + 1); });
        Assert.Throws<OverflowException>(() => { Module1.AllocateVariants(null, ulong.MaxValue / 24 + 1); });
    }

    [Fact]
    public void ContainersReleaseTheirStorageAndAreLeftEmpty()
    {
        std.NativeTokenRecord tokens;
        // All three pointers share the block, so the destroy must free it once and clear every
        // pointer.
        tokens.Data.First = tokens.Data.Last = tokens.Data.End = Module1.AllocateTokenRecordItems(null, 4);
        Module1.DestroyTokenRecord(&tokens);
        Assert.True(tokens.Data.First == null && tokens.Data.Last == null && tokens.Data.End == null);

        std.NativeHandleBlock blocks;
        blocks.Data.First = blocks.Data.Last = blocks.Data.End = Module1.AllocateHandleBlockItems(null, 4);
        Module1.DestroyHandleBlock(&blocks);
        Assert.True(blocks.Data.First == null && blocks.Data.End == null);

        std.NativeHandleRecord records;
        records.Data.First = records.Data.Last = records.Data.End = Module1.AllocateHandleRecordItems(null, 4);
        Module1.DestroyHandleRecord(&records);
        Assert.True(records.Data.First == null && records.Data.End == null);

        std.NativeLargeRecord largeRecord;
        largeRecord.First = largeRecord.Last = largeRecord.End = Module1.@new(64);
        Module1.DestroyLargeRecord(&largeRecord);
        Assert.True(largeRecord.First == null && largeRecord.End == null);

        std.NativeLargeBlock largeBlock;
        largeBlock.Block = Module1.@new(64);
        Module1.DestroyLargeBlock(&largeBlock);
        Assert.True(largeBlock.Block == null);

        std.FirstTreeStorageOwner storage;
        storage.Storage.Node = Module1.@new(64);
        Module1.DestroyFirstTreeStorage(&storage);
        Assert.True(storage.Storage.Node == null);

        std.SecondTreeScaffoldOwner scaffold;
        scaffold.Scaffold.Node = Module1.@new(64);
        Module1.DestroySecondTreeScaffold(&scaffold);
        Assert.True(scaffold.Scaffold.Node == null);

        std.FirstTreeHeadOwner head;
        head.Head.Node = Module1.@new(64);
        Module1.DestroyFirstTreeHead(&head);
        Assert.True(head.Head.Node == null);

        StringHolder holder;
        holder.Buffer.Buffer = Module1.@new(64);
        Module1.ReleaseStringHolder(&holder);
        Assert.True(holder.Buffer.Buffer == null);

        std.VariantBuffer variants;
        variants.Block = Module1.AllocateVariants(null, 4);
        Module1.FreeVariantBuffer(&variants);
    }

    [Fact]
    public void MemMoveSafeMovesOrReportsTheFault()
    {
        byte[] source = { 1, 2, 3, 4 };
        byte[] target = new byte[4];
        fixed (byte* pSource = source, pTarget = target)
        {
            // Zero counts succeed even with null pointers.
            Assert.Equal(0, Module1.MemMoveSafe(null, 0, null, 0));
            Assert.Equal(0, Module1.MemMoveSafe(pTarget, 4, pSource, 4));
            Assert.Equal(source, target);
            // A null pointer on either side with a nonzero count returns 22.
            Assert.Equal(22, Module1.MemMoveSafe(null, 4, pSource, 4));
            Assert.Equal(22, Module1.MemMoveSafe(pTarget, 4, null, 4));
            // Moving 4 bytes into room for 2 returns 34 and stores the same value in errno.
            Assert.Equal(34, Module1.MemMoveSafe(pTarget, 2, pSource, 4));
            Assert.Equal(34, *Module1._errno());
        }
    }

    [Fact]
    public void MethodTokensResolveToCallablePointers()
    {
        MethodInfo method = typeof(Module1).GetMethod("HasNativeState", BindingFlags.Static | BindingFlags.NonPublic);
        // The token is passed cast as a function pointer; the result must equal the runtime's
        // entry point and, when called, return true like HasNativeState.
        delegate*<void*> pointer = Module1.ResolveMethodPointer((delegate*<void*>)(nint)method.MetadataToken);
        Assert.Equal(method.MethodHandle.GetFunctionPointer(), (IntPtr)pointer);
        Assert.True(((delegate*<bool>)pointer)());
    }
}
