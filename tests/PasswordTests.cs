/*
 * Checks that HashPasswordWithSalt stores Base64 of salt, date and a SHA-256 hash applied 1000
 * times to the UTF-8 password, salt and date, refusing a 7-byte salt or date. VerifyStoredPassword
 * matches case-sensitively, and IsPasswordExpired compares the stored date against a day limit.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public unsafe class PasswordTests
{
    private static readonly byte[] Salt = { 1, 2, 3, 4, 5, 6, 7, 8 };

    private static readonly byte[] Date = Encoding.ASCII.GetBytes("20200131");

    /// <summary>
    /// The native functions read NUL-terminated UTF-8 bytes, so a terminator is appended before
    /// encoding.
    /// </summary>
    private static byte[] Native(string s)
    {
        return Encoding.UTF8.GetBytes(s + "\0");
    }

    [Fact]
    public void HashHoldsSaltDateAndAThousandfoldSha256AndRefusesShortOnes()
    {
        byte[] stored = Convert.FromBase64String(Module1.HashPasswordWithSalt("pässword", Salt, Date));
        // The "ä" takes two bytes in UTF-8, so the expected hash is only reproduced if the
        // password is UTF-8 encoded.
        byte[] hash = Encoding.UTF8.GetBytes("pässword").Concat(Salt).Concat(Date).ToArray();
        using (SHA256 sha = SHA256.Create())
        {
            for (int i = 0; i < 1000; i++)
            {
                hash = sha.ComputeHash(hash);
            }
        }
        // Eight-byte salt and date are stored in front of the final hash.
        Assert.Equal(Salt.Concat(Date).Concat(hash), stored);
        Assert.Throws<ArgumentException>(() => Module1.HashPasswordWithSalt("pässword", new byte[7], Date));
        Assert.Throws<ArgumentException>(() => Module1.HashPasswordWithSalt("pässword", Salt, new byte[7]));
    }

    [Fact]
    public void VerifyAcceptsOnlyTheRightPassword()
    {
        // Empty salt and date are accepted here, unlike seven bytes.
        fixed (byte* stored = Native(Module1.HashPasswordWithSalt("Frac-2026", new byte[0], new byte[0])), right = Native("Frac-2026"), wrong = Native("frac-2026"))
        {
            Assert.Equal(1, Module1.VerifyStoredPassword((sbyte*)stored, (sbyte*)right));
            // Differing only in case is enough to fail.
            Assert.Equal(0, Module1.VerifyStoredPassword((sbyte*)stored, (sbyte*)wrong));
        }
    }

    [Fact]
    public void PasswordExpiresAfterItsDays()
    {
        fixed (byte* old = Native(Module1.HashPasswordWithSalt("x", Salt, Date)), today = Native(Module1.HashPasswordWithSalt("x", Salt, new byte[0])))
        {
            // The fixed date is more than 30 days old, while an empty date gives a hash that isn't
            // expired.
            Assert.Equal(1, Module1.IsPasswordExpired((sbyte*)old, 30));
            Assert.Equal(0, Module1.IsPasswordExpired((sbyte*)today, 30));
        }
    }
}
