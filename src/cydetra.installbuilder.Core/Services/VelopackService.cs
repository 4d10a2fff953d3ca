/*
 * Packs a published folder into an installer by running the given vpk tool's pack command with
 * quoted, escaped options. It then picks up the produced installer and returns the exit status,
 * that path and the tool output.
 */
using System.Text;
using cydetra.installbuilder.Core.Interfaces;

namespace cydetra.installbuilder.Core.Services;

public sealed class VelopackService : IVelopackService
{
    private readonly IProcessRunner _processRunner;

    public VelopackService(IProcessRunner processRunner) => _processRunner = processRunner;

    public async Task<(bool Succeeded, string InstallerPath, string Log)> PackAsync(
        string vpkPath,
        string packId,
        string version,
        string title,
        string authors,
        string mainExe,
        string packDir,
        string outputDir,
        CancellationToken cancellationToken)
    {
        // The output folder exists before the tool starts, even when packing later fails.
        Directory.CreateDirectory(outputDir);

        var args = string.Join(" ", new[]
        {
            "pack",
            $"--packId \"{EscapeArgument(packId)}\"",
            $"--packVersion \"{EscapeArgument(version)}\"",
            $"--packTitle \"{EscapeArgument(title)}\"",
            $"--packAuthors \"{EscapeArgument(authors)}\"",
            $"--mainExe \"{EscapeArgument(mainExe)}\"",
            $"--packDir \"{EscapeArgument(packDir)}\"",
            $"--outputDir \"{EscapeArgument(outputDir)}\""
        });

        var (exitCode, output) = await _processRunner.RunAsync(vpkPath, args, packDir, cancellationToken).ConfigureAwait(false);

        // The first top-level .exe in Directory.GetFiles order is taken whether or not the tool
        // succeeded. Subfolders are not searched, and an empty string means no .exe was found.
        var installer = Directory.Exists(outputDir)
            ? Directory.GetFiles(outputDir, "*.exe", SearchOption.TopDirectoryOnly).FirstOrDefault() ?? string.Empty
            : string.Empty;

        // Success depends only on the exit code; the installer path is found independently of it.
        return (exitCode == 0, installer, output);
    }

    /// <summary>
    /// Escapes a value for Windows command-line quoting: a quote gets its preceding backslashes
    /// doubled plus one more, and trailing backslashes are doubled ahead of the caller's closing
    /// quote.
    /// </summary>
    private static string EscapeArgument(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value ?? string.Empty;
        }

        var builder = new StringBuilder();
        var backslashes = 0;
        foreach (var c in value)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }

            builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            builder.Append(c);
        }

        builder.Append('\\', backslashes * 2);
        return builder.ToString();
    }
}
