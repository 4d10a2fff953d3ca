/*
 * Reads a bundle appended to the end of the running executable and unpacks it into a fresh
 * temporary folder. The tail is laid out as payload, config JSON, EULA and logo bytes, then four
 * Int64 lengths in the same order, then the 8-byte ASCII marker. TryReadBundleFooter finds the
 * marker within the last 8 MB and reads the lengths; TryExtractBundle then steps back by their sum
 * to read each section in order.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using cydetra.installbuilder.Core.Models;

namespace cydetra.installbuilder.Installer;

public static class BundleReader
{
    private const string Marker = "RSKBNDL1";
    private static readonly byte[] MarkerBytes = Encoding.ASCII.GetBytes(Marker);
    private const int FooterLength = 8 + 32; // marker + 4 lengths
    private const int MaxTailSearchBytes = 1024 * 1024 * 8; // 8MB

    public static bool TryExtractBundle(out string tempDirectory, out InstallerConfig? config)
    {
        tempDirectory = string.Empty;
        config = null;

        var exePath = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
        {
            return false;
        }

        using var stream = new FileStream(exePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length < FooterLength)
        {
            return false;
        }

        if (!TryReadBundleFooter(stream, out var payloadLen, out var configLen, out var eulaLen, out var logoLen, out var footerStart))
        {
            return false;
        }

        // Example: lengths 1000, 200, 0 and 50 with the marker at offset 10000 give footerStart
        // 9968 and start 9968 - 1250 = 8718.
        var totalLen = payloadLen + configLen + eulaLen + logoLen;
        var start = footerStart - totalLen;
        if (start < 0)
        {
            return false;
        }

        stream.Seek(start, SeekOrigin.Begin);
        using var reader = new BinaryReader(stream, Encoding.UTF8, true);

        var payload = reader.ReadBytes((int)payloadLen);
        var configBytes = reader.ReadBytes((int)configLen);
        var eulaBytes = reader.ReadBytes((int)eulaLen);
        var logoBytes = reader.ReadBytes((int)logoLen);

        // Payload and config must be non-empty; the EULA and logo sections are optional.
        if (configBytes.Length == 0 || payload.Length == 0)
        {
            return false;
        }

        // JSON that deserializes to null falls back to a default config, so config is non-null
        // below.
        config = JsonSerializer.Deserialize<InstallerConfig>(configBytes) ?? new InstallerConfig();

        // A new GUID per call gives each extraction its own folder; nothing here deletes it.
        tempDirectory = Path.Combine(Path.GetTempPath(), "cydetra.installbuilder", $"bundle-{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempDirectory);

        var payloadName = string.IsNullOrWhiteSpace(config.PayloadZip) ? "payload.zip" : config.PayloadZip;
        File.WriteAllBytes(Path.Combine(tempDirectory, payloadName), payload);
        File.WriteAllBytes(Path.Combine(tempDirectory, "installer.json"), configBytes);

        // EULA and logo are written only when both their bytes and a file name from the config
        // exist.
        if (eulaBytes.Length > 0 && !string.IsNullOrWhiteSpace(config.EulaFile))
        {
            File.WriteAllBytes(Path.Combine(tempDirectory, config.EulaFile), eulaBytes);
        }
        if (logoBytes.Length > 0 && !string.IsNullOrWhiteSpace(config.LogoFile))
        {
            File.WriteAllBytes(Path.Combine(tempDirectory, config.LogoFile), logoBytes);
        }

        return true;
    }

    private static bool TryReadBundleFooter(FileStream stream, out long payloadLen, out long configLen, out long eulaLen, out long logoLen, out long footerStart)
    {
        payloadLen = 0;
        configLen = 0;
        eulaLen = 0;
        logoLen = 0;
        footerStart = 0;

        // Only the last 8 MB, or the whole file if shorter, is searched, so the footer must lie
        // within that tail.
        var readSize = (int)Math.Min(stream.Length, MaxTailSearchBytes);
        var buffer = new byte[readSize];
        stream.Seek(-readSize, SeekOrigin.End);
        var read = stream.Read(buffer, 0, readSize);
        if (read < MarkerBytes.Length)
        {
            return false;
        }

        var markerIndex = FindLastMarker(buffer, read);
        if (markerIndex < 0)
        {
            return false;
        }

        var markerPos = stream.Length - readSize + markerIndex;
        footerStart = markerPos - 32; // the four lengths are written before the marker
        if (footerStart < 0)
        {
            return false;
        }

        stream.Seek(footerStart, SeekOrigin.Begin);
        // leaveOpen keeps the stream open after this reader is disposed, because TryExtractBundle
        // seeks and reads it again afterwards.
        using var reader = new BinaryReader(stream, Encoding.UTF8, true);
        payloadLen = reader.ReadInt64();
        configLen = reader.ReadInt64();
        eulaLen = reader.ReadInt64();
        logoLen = reader.ReadInt64();

        var marker = reader.ReadBytes(MarkerBytes.Length);
        return marker.SequenceEqual(MarkerBytes);
    }

    private static int FindLastMarker(byte[] buffer, int length)
    {
        // Scans backwards from the last position where the marker fits, so the occurrence nearest
        // the file end wins over any earlier matching bytes.
        for (int i = length - MarkerBytes.Length; i >= 0; i--)
        {
            var match = true;
            for (int j = 0; j < MarkerBytes.Length; j++)
            {
                if (buffer[i + j] != MarkerBytes[j])
                {
                    match = false;
                    break;
                }
            }

            if (match)
            {
                return i;
            }
        }

        return -1;
    }
}
