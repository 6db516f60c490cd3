/*
 * Declares std-named layout structs in families: an empty item, allocator and pair type, a Data
 * struct of three item pointers, and a record wrapping that Data; the tree types are
 * single-pointer wrappers, each held by a First and a Second owner struct.
 */
namespace std
{
    internal struct NativeTokenRecordItem
    {
    }

    internal struct NativeTokenRecordAllocator
    {
    }

    internal struct NativeTokenRecordPair
    {
    }

    internal unsafe struct NativeTokenRecordData
    {
        /// <summary>
        /// NativeTokenRecordItem has no fields, so its C# size is 1 byte and Last minus First gives
        /// a byte distance, for example 16 for pointers 16 bytes apart.
        /// </summary>
        internal NativeTokenRecordItem* First;
        internal NativeTokenRecordItem* Last;
        internal NativeTokenRecordItem* End;
    }

    internal struct NativeTokenRecord
    {
        internal NativeTokenRecordData Data;
    }

    internal struct NativeHandleBlockItem
    {
    }

    internal struct NativeHandleBlockAllocator
    {
    }

    internal struct NativeHandleBlockPair
    {
    }

    internal unsafe struct NativeHandleBlockData
    {
        /// <summary>
        /// Same three-pointer shape as the token record, typed by NativeHandleBlockItem; the
        /// pointers are independent fields and nothing here keeps them in order.
        /// </summary>
        internal NativeHandleBlockItem* First;
        internal NativeHandleBlockItem* Last;
        internal NativeHandleBlockItem* End;
    }

    internal struct NativeHandleBlock
    {
        internal NativeHandleBlockData Data;
    }

    internal struct NativeHandleRecordItem
    {
    }

    internal struct NativeHandleRecordAllocator
    {
    }

    internal struct NativeHandleRecordPair
    {
    }

    internal unsafe struct NativeHandleRecordData
    {
        internal NativeHandleRecordItem* First;
        internal NativeHandleRecordItem* Last;
        internal NativeHandleRecordItem* End;
    }

    internal struct NativeHandleRecord
    {
        internal NativeHandleRecordData Data;
    }

    internal unsafe struct NativeLargeRecord
    {
        /// <summary>
        /// These are untyped void pointers, so C# allows no arithmetic on them without a cast.
        /// </summary>
        internal void* First;
        internal void* Last;
        internal void* End;
    }

    internal unsafe struct NativeLargeBlock
    {
        internal void* Block;
    }

    internal unsafe struct VariantBuffer
    {
        internal void* Block;
    }

    internal struct VariantAllocator
    {
    }

    internal struct WellLogItemAllocator
    {
    }

    internal unsafe struct TreeStorage
    {
        internal void* Node;
    }

    internal unsafe struct TreeScaffold
    {
        internal void* Node;
    }

    internal unsafe struct TreeHead
    {
        internal void* Node;
    }

    /// <summary>
    /// The First and Second owner families are parallel, each wrapping the same TreeStorage,
    /// TreeScaffold or TreeHead type.
    /// </summary>
    internal struct FirstTreeStorageOwner
    {
        internal TreeStorage Storage;
    }

    internal struct FirstTreeScaffoldOwner
    {
        internal TreeScaffold Scaffold;
    }

    internal struct FirstTreeHeadOwner
    {
        internal TreeHead Head;
    }

    internal struct SecondTreeStorageOwner
    {
        internal TreeStorage Storage;
    }

    internal struct SecondTreeScaffoldOwner
    {
        internal TreeScaffold Scaffold;
    }

    internal struct SecondTreeHeadOwner
    {
        internal TreeHead Head;
    }
}
