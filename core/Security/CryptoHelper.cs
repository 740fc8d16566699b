/*
 * HashPassword derives a 32-byte PBKDF2-SHA256 key from the UTF-8 password and a fresh random
 * 16-byte salt. It then packs the iteration count and both byte arrays into one dotted string.
 * VerifyPassword splits that string and reruns PBKDF2 with the stored count, salt and hash length.
 * It then compares the two results in fixed time. The two methods meet only through that string
 * format, so a change to the format must be made in both.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace FenraRio.Core.Security;

/// <summary>
/// Salted PBKDF2 hashes for the unattended password, stored as "iterations.salt.hash" (Base64).
/// </summary>
public static class CryptoHelper
{
    private const int SaltSize = 16;
    private const int HashSize = 32;
    private const int Iterations = 100_000;

    public static string HashPassword(string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, HashSize);
        return $"{Iterations}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(hash)}";
    }

    /// <summary>
    /// A malformed stored hash verifies nothing.
    /// </summary>
    public static bool VerifyPassword(string password, string storedHash)
    {
        try
        {
            var parts = storedHash.Split('.');
            // Base64 never contains a dot, so a well-formed value always splits into exactly three
            // parts.
            if (parts.Length != 3) return false;

            int iterations = int.Parse(parts[0]);
            byte[] salt = Convert.FromBase64String(parts[1]);
            byte[] expected = Convert.FromBase64String(parts[2]);
            byte[] actual = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? string.Empty), salt, iterations, HashAlgorithmName.SHA256, expected.Length);
            // The comparison time does not depend on where the bytes first differ.
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch
        {
            // A non-numeric count, bad Base64, a null stored hash or a count that Pbkdf2 rejects
            // all end here as a failed match.
            return false;
        }
    }
}
