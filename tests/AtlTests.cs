/*
 * Checks that the ATL error helpers raise COM exceptions carrying the expected HRESULT, and that
 * string lookup finds an entry by id in a hand-built resource table, returning null for empty,
 * absent or out-of-block ids.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using ATL;
using Xunit;

public unsafe class AtlTests
{
    [Fact]
    public void AtlErrorsCarryTheirHresult()
    {
        CAtlException e;
        // CreateAtlException fills the given structure and returns the same pointer.
        Assert.True(Module1.CreateAtlException(&e, unchecked((int)0x80004005)) == &e);
        Assert.Equal(unchecked((int)0x80004005), e.m_hr);
        Assert.Equal(unchecked((int)0x8007000E), Assert.Throws<COMException>(() => Module1.ThrowOutOfMemory()).HResult);
        byte b = 0;
        // The failing move sets up the error state that ThrowLastError is expected to report.
        Module1.MemMoveSafe(null, 1, &b, 1);
        Assert.Equal(unchecked((int)0x80070016), Assert.Throws<COMException>(() => Module1.ThrowLastError()).HResult);
    }

    [Fact]
    public void StringResourcesAreFoundByIdInTheirBlock()
    {
        List<byte> block = new List<byte>();
        foreach (string s in new[] { "A", "", "Gamma ray" })
        {
            block.AddRange(BitConverter.GetBytes((ushort)s.Length));
            block.AddRange(Encoding.Unicode.GetBytes(s));
        }
        List<byte> table = new List<byte>();
        // Header of three 32-bit fields, the last being the byte length of the string block that
        // follows; zero padding ends the table.
        foreach (uint field in new uint[] { 6, 2, (uint)block.Count })
        {
            table.AddRange(BitConverter.GetBytes(field));
        }
        table.AddRange(block);
        table.AddRange(new byte[12]);
        fixed (byte* module = table.ToArray())
        {
            // 18 & 15 is 2, so the third entry is expected, past "A" and the empty entry.
            ATLSTRINGRESOURCEIMAGE* image = Module1.FindStringResourceImage((HINSTANCE__*)module, 18);
            Assert.Equal("Gamma ray", new string(&image->achString, 0, image->nLength));
            Assert.True(Module1.FindStringResourceImage((HINSTANCE__*)module, 17) == null);
            Assert.True(Module1.FindStringResourceImage((HINSTANCE__*)module, 19) == null);
            // Id 2 has the same position as 18 but lies in another group of sixteen, which this
            // table doesn't hold.
            Assert.True(Module1.FindStringResourceImage((HINSTANCE__*)module, 2) == null);
        }
    }
}
