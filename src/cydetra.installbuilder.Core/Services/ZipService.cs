/*
 * Zips a directory's contents into <zipName>.zip in the destination folder, deleting any existing
 * archive of that name first. Entries are stored relative to the source, so source\app.exe is
 * stored as app.exe.
 */
using System.IO.Compression;
using cydetra.installbuilder.Core.Interfaces;

namespace cydetra.installbuilder.Core.Services;

public sealed class ZipService : IZipService
{
    public string CreateZip(string sourceDirectory, string destinationDirectory, string zipName)
    {
        Directory.CreateDirectory(destinationDirectory);
        var zipPath = Path.Combine(destinationDirectory, zipName + ".zip");

        if (File.Exists(zipPath))
        {
            File.Delete(zipPath);
        }

        ZipFile.CreateFromDirectory(sourceDirectory, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);
        return zipPath;
    }
}
