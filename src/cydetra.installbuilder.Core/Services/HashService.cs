/*
 * Computes a file's SHA-256 by streaming it and returns 64 lowercase hex characters; a missing
 * file throws from File.OpenRead.
 */
using System.Security.Cryptography;
using cydetra.installbuilder.Core.Interfaces;

namespace cydetra.installbuilder.Core.Services;

public sealed class HashService : IHashService
{
    public string ComputeSha256(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }
}
