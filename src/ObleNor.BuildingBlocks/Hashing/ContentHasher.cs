/*
 * Hashes a string's UTF-8 bytes with SHA-256 and returns the digest as lowercase hexadecimal text.
 */
using System.Security.Cryptography;
using System.Text;

namespace ObleNor.BuildingBlocks.Hashing;

public static class ContentHasher
{
    public static string Sha256(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
