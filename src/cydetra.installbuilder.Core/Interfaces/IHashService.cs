namespace cydetra.installbuilder.Core.Interfaces;

/// <summary>
/// Returns the SHA-256 digest of a file as a string.
/// </summary>
public interface IHashService
{
    /// <summary>
    /// Computes SHA256 hash of a file.
    /// </summary>
    string ComputeSha256(string filePath);
}
