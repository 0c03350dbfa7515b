/*
 * Computes a SHA-256 digest of a string's UTF-8 bytes and returns it as 64 lowercase hex
 * characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace CalmeFen.Authentication;

public class HashingService
{
    public static string Hash(string input)
    {
        using var sha256 = SHA256.Create();
        var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
        return string.Join("", hashBytes.Select(x => x.ToString("x2")));
    }
}
