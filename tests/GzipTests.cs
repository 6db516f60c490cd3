/*
 * Checks that GzipCompress and GzipDecompress produce and read standard gzip, round-tripping
 * through GZipStream. When the output buffer is too small, both still return 0, fill what fits and
 * write the full length through the length pointer, so a caller can learn the size it needs.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

public unsafe class GzipTests
{
    private static readonly byte[] Log = Encoding.ASCII.GetBytes("DEPTH 1500.0 GR 85.2 DEPTH 1500.5 GR 86.1 DEPTH 1501.0 GR 84.9");

    [Fact]
    public void CompressWritesGzipAndReportsTheFullLengthIntoASmallBuffer()
    {
        byte[] packed = new byte[512];
        byte[] head = new byte[4];
        // The length is passed in as the buffer's capacity and comes back as the full output
        // length.
        int packedLength = packed.Length;
        int headLength = head.Length;
        fixed (byte* pLog = Log, pPacked = packed, pHead = head)
        {
            Assert.Equal(0, Module1.GzipCompress(pLog, Log.Length, pPacked, &packedLength));
            Assert.Equal(0, Module1.GzipCompress(pLog, Log.Length, pHead, &headLength));
        }
        // The 4-byte call reports the same total as the roomy one.
        Assert.Equal(packedLength, headLength);
        // Only the first four bytes land, and they match the start of the full output.
        Assert.Equal(packed.Take(4), head);
        MemoryStream restored = new MemoryStream();
        // Decoding with the framework's stream shows the output is standard gzip.
        new GZipStream(new MemoryStream(packed, 0, packedLength), CompressionMode.Decompress).CopyTo(restored);
        Assert.Equal(Log, restored.ToArray());
    }

    [Fact]
    public void DecompressRestoresTheBufferAndReportsTheFullLengthIntoASmallBuffer()
    {
        MemoryStream packedStream = new MemoryStream();
        using (GZipStream gzip = new GZipStream(packedStream, CompressionMode.Compress))
        {
            gzip.Write(Log, 0, Log.Length);
        }
        byte[] packed = packedStream.ToArray();
        byte[] restored = new byte[256];
        byte[] small = new byte[8];
        int restoredLength = restored.Length;
        int smallLength = small.Length;
        fixed (byte* pPacked = packed, pRestored = restored, pSmall = small)
        {
            Assert.Equal(0, Module1.GzipDecompress(pPacked, packed.Length, pRestored, &restoredLength));
            // Eight bytes are far fewer than the text needs, yet the call still returns 0.
            Assert.Equal(0, Module1.GzipDecompress(pPacked, packed.Length, pSmall, &smallLength));
        }
        Assert.Equal(Log, restored.Take(restoredLength));
        // The reported length is the whole text's, not the eight bytes written.
        Assert.Equal(Log.Length, smallLength);
        Assert.Equal(Log.Take(small.Length), small);
    }
}
