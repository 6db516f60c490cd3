/*
 * Compresses a sample text into one buffer, restores it into another and prints the sizes and
 * restored text, then hashes a password and checks the right and a wrong guess against it.
 */
using System;
using System.Text;

// Does the part of the rest of the application: the module has started itself
// when Program.dll loaded; compress and restore a text, hash and check a password.
internal static class Example
{
    private static unsafe void Main()
    {
        byte[] text = Encoding.UTF8.GetBytes("DEPTH GR RHOB NPHI 1500.0 85.2 2.45 0.21");
        byte[] packed = new byte[256];
        byte[] restored = new byte[256];
        // Each length starts as its buffer's capacity of 256 and is passed by address; the value
        // left after the call is used as the byte count.
        int packedLength = packed.Length;
        int restoredLength = restored.Length;
        fixed (byte* pText = text, pPacked = packed, pRestored = restored)
        {
            Module1.GzipCompress(pText, text.Length, pPacked, &packedLength);
            Module1.GzipDecompress(pPacked, packedLength, pRestored, &restoredLength);
        }
        Console.WriteLine("compressed {0} bytes to {1}", text.Length, packedLength);
        Console.WriteLine("restored: " + Encoding.UTF8.GetString(restored, 0, restoredLength));

        string stored = Module1.HashPasswordWithSalt("s3cret", new byte[0], new byte[0]);
        Console.WriteLine("stored hash: " + stored);
        Console.WriteLine("right password: {0}", Verify(stored, "s3cret"));
        Console.WriteLine("wrong password: {0}", Verify(stored, "guess"));
    }

    private static unsafe int Verify(string stored, string password)
    {
        // Appending a zero character gives each byte array a terminating zero byte before it is
        // pinned and passed on as a C-style string.
        fixed (byte* pStored = Encoding.ASCII.GetBytes(stored + "\0"), pPassword = Encoding.UTF8.GetBytes(password + "\0"))
        {
            return Module1.VerifyStoredPassword((sbyte*)pStored, (sbyte*)pPassword);
        }
    }
}
