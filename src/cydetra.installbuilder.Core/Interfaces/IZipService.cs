/*
 * Declares packing a source directory into a named zip in a destination directory.
 */
using System.IO.Compression;

namespace cydetra.installbuilder.Core.Interfaces;

public interface IZipService
{
    string CreateZip(string sourceDirectory, string destinationDirectory, string zipName);
}
