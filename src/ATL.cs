/*
 * Declares ATL-named value types, only three of which have fields; the rest are empty structs.
 */
namespace ATL
{
    internal struct CAtlException
    {
        internal int m_hr;
    }

    internal struct IAtlStringMgr
    {
    }

    internal struct CAtlStringMgr
    {
        internal IAtlStringMgr Manager;
    }

    internal struct ATLSTRINGRESOURCEIMAGE
    {
        /// <summary>
        /// A ushort length sits next to one char field, so achString itself holds a single
        /// character.
        /// </summary>
        internal ushort nLength;
        internal char achString;
    }

    internal struct CAtlComModule
    {
    }

    internal struct CAtlBaseModule
    {
    }
}

namespace ATLImplementationDetails
{
    internal struct CAtlStringMgrStaticInitializer
    {
    }
}
