/*
 * Authenticode-signs a list of files one at a time, using a certificate chosen by its SHA-1
 * thumbprint. For each file it tries every signtool candidate against the current-user store and
 * then the machine store, and falls back to a PowerShell Set-AuthenticodeSignature script. An
 * attempt counts as a success only when the signer thumbprint read back from the file matches. The
 * first file that no method can sign stops the run, and files signed before it stay signed. The
 * accumulated log is returned either way.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;
using cydetra.installbuilder.Core.Interfaces;

namespace cydetra.installbuilder.Core.Services;

public sealed class SigningService : ISigningService
{
    private readonly IProcessRunner _processRunner;

    public SigningService(IProcessRunner processRunner) => _processRunner = processRunner;

    public async Task<(bool Succeeded, string Message)> SignFilesAsync(string certificateThumbprint, IReadOnlyList<string> filePaths, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(certificateThumbprint))
        {
            return (false, "Code signing enabled, but no certificate thumbprint was provided.");
        }

        // An empty list counts as success without resolving any tools.
        if (filePaths.Count == 0)
        {
            return (true, "No files selected for signing.");
        }

        // Spaces are removed, so a thumbprint pasted with spaces between byte pairs matches the
        // compact form; case is left for the later comparisons to ignore.
        var thumbprint = NormalizeThumbprint(certificateThumbprint);
        var logBuilder = new StringBuilder();
        var signToolCandidates = ResolveSignToolCandidates();

        // Paths that do not exist are skipped without a log entry or an error.
        foreach (var filePath in filePaths.Where(File.Exists))
        {
            logBuilder.AppendLine($"[SIGN] {filePath}");

            var signToolResult = await TrySignWithSignToolAsync(thumbprint, filePath, signToolCandidates, cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(signToolResult.Log))
            {
                logBuilder.AppendLine(signToolResult.Log);
            }

            var signedOk = signToolResult.Succeeded;
            if (!signedOk)
            {
                var shellResult = await TrySignWithPowerShellAsync(thumbprint, filePath, cancellationToken).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(shellResult.Log))
                {
                    logBuilder.AppendLine(shellResult.Log);
                }

                signedOk = shellResult.Succeeded;
            }

            if (!signedOk)
            {
                // The log so far is returned with a failure line, and files later in the list are
                // never attempted.
                return (false, logBuilder + Environment.NewLine + "Signing failed.");
            }
        }

        return (true, logBuilder.ToString());
    }

    /// <summary>
    /// Stops at the first candidate and store where the tool exits with 0 and the file carries the
    /// expected signer. Each candidate therefore costs at most two runs per file, and the log
    /// records every attempt.
    /// </summary>
    private async Task<(bool Succeeded, string Log)> TrySignWithSignToolAsync(
        string thumbprint,
        string filePath,
        IReadOnlyList<string> signToolCandidates,
        CancellationToken cancellationToken)
    {
        var logBuilder = new StringBuilder();

        foreach (var signTool in signToolCandidates)
        {
            // false uses CurrentUser\My first; true adds /sm so LocalMachine\My is used.
            foreach (var useMachineStore in new[] { false, true })
            {
                var args = BuildSignToolArguments(thumbprint, filePath, useMachineStore);
                var (exitCode, output) = await _processRunner.RunAsync(
                    signTool,
                    args,
                    Path.GetDirectoryName(filePath) ?? Environment.CurrentDirectory,
                    cancellationToken).ConfigureAwait(false);

                logBuilder.AppendLine($"Method: signtool ({signTool}) {(useMachineStore ? "LocalMachine\\My" : "CurrentUser\\My")}");
                if (!string.IsNullOrWhiteSpace(output))
                {
                    logBuilder.AppendLine(output);
                }

                // The exit code alone is not trusted; the file must also carry a certificate whose
                // thumbprint matches.
                if (exitCode == 0 && IsSignedByThumbprint(filePath, thumbprint))
                {
                    logBuilder.AppendLine("Signed successfully using signtool.");
                    return (true, logBuilder.ToString());
                }
            }
        }

        return (false, logBuilder.ToString());
    }

    /// <summary>
    /// Runs the generated script in a PowerShell without profile, inside the file's folder. Success
    /// is reported only when the file afterwards carries the expected signer, so a script that
    /// exits with 0 but leaves no matching signature still fails.
    /// </summary>
    private async Task<(bool Succeeded, string Log)> TrySignWithPowerShellAsync(string thumbprint, string filePath, CancellationToken cancellationToken)
    {
        var script = BuildPowerShellScript(thumbprint, filePath);
        var (exitCode, output) = await _processRunner.RunAsync(
            "powershell",
            "-NoProfile -ExecutionPolicy Bypass -Command \"" + EscapeArgument(script) + "\"",
            Path.GetDirectoryName(filePath) ?? Environment.CurrentDirectory,
            cancellationToken).ConfigureAwait(false);

        var logBuilder = new StringBuilder();
        logBuilder.AppendLine("Method: powershell Set-AuthenticodeSignature");
        if (!string.IsNullOrWhiteSpace(output))
        {
            logBuilder.AppendLine(output);
        }

        if (exitCode == 0 || IsSignedByThumbprint(filePath, thumbprint))
        {
            if (IsSignedByThumbprint(filePath, thumbprint))
            {
                logBuilder.AppendLine("Signed successfully using powershell.");
                return (true, logBuilder.ToString());
            }
        }

        return (false, logBuilder.ToString());
    }

    /// <summary>
    /// Builds a one-line script, with statements joined by "; ", that looks for the certificate in
    /// CurrentUser\My and then LocalMachine\My, signs with SHA-256 and reads the signature back. It
    /// exits with 2 when no certificate is found, 3 when the certificate has no private key, and 4
    /// when the signer thumbprint differs. The thumbprint and path are inserted as single-quoted
    /// literals, so PowerShell expands nothing inside them.
    /// </summary>
    private static string BuildPowerShellScript(string thumbprint, string filePath)
    {
        var quotedFilePath = EscapePsSingleQuotedLiteral(filePath);
        return string.Join("; ", new[]
        {
            "$ErrorActionPreference='Stop'",
            $"$thumb='{EscapePsSingleQuotedLiteral(thumbprint)}'",
            "$cert = Get-ChildItem -Path ('Cert:\\CurrentUser\\My\\' + $thumb) -ErrorAction SilentlyContinue",
            "if (-not $cert) { $cert = Get-ChildItem -Path ('Cert:\\LocalMachine\\My\\' + $thumb) -ErrorAction SilentlyContinue }",
            "if (-not $cert) { Write-Error ('Certificate not found: ' + $thumb); exit 2 }",
            "$cert = $cert | Select-Object -First 1",
            "if (-not $cert.HasPrivateKey) { Write-Error ('Certificate has no private key: ' + $thumb); exit 3 }",
            $"$result = Set-AuthenticodeSignature -FilePath '{quotedFilePath}' -Certificate $cert -HashAlgorithm SHA256",
            $"$verify = Get-AuthenticodeSignature -FilePath '{quotedFilePath}'",
            "$signedThumb = ''",
            "if ($verify.SignerCertificate) { $signedThumb = ($verify.SignerCertificate.Thumbprint -replace ' ', '').ToUpperInvariant() }",
            "$expectedThumb = ($thumb -replace ' ', '').ToUpperInvariant()",
            "Write-Output ('Status: ' + $verify.Status + '; Message: ' + $verify.StatusMessage)",
            "if ($signedThumb -ne $expectedThumb) { Write-Error ('Signing failed, unexpected signer thumbprint.'); exit 4 }",
            "Write-Output ('Signed: ' + $verify.Path)"
        });
    }

    /// <summary>
    /// Example: " ab cd " becomes "abcd". Inner characters other than spaces are kept, and case is
    /// unchanged.
    /// </summary>
    private static string NormalizeThumbprint(string thumbprint)
        => thumbprint.Replace(" ", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();

    /// <summary>
    /// In a PowerShell single-quoted string a quote is written twice, so it's becomes it''s.
    /// </summary>
    private static string EscapePsSingleQuotedLiteral(string value)
        => value.Replace("'", "''", StringComparison.Ordinal);

    /// <summary>
    /// Uses the same Windows quoting as the other services: backslashes before a quote are doubled
    /// and one more is added, trailing backslashes are doubled, and null or empty gives an empty
    /// string.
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

    /// <summary>
    /// Collects signtool paths in the order they are tried. First comes the file named by
    /// CYDETRA_SIGNTOOL_PATH if it exists, then the bare "signtool" name resolved through PATH,
    /// then the Windows 10 SDK version folders under both Program Files roots, newest first, with
    /// x64 before x86. Duplicates are dropped case-insensitively, and each path keeps its first
    /// position.
    /// </summary>
    private static IReadOnlyList<string> ResolveSignToolCandidates()
    {
        var paths = new List<string>();
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            if (known.Add(path))
            {
                paths.Add(path);
            }
        }

        var configured = Environment.GetEnvironmentVariable("CYDETRA_SIGNTOOL_PATH");
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
        {
            AddPath(configured);
        }

        // Added without a check; if the name is not on PATH, the run fails to start and the next
        // candidate is tried.
        AddPath("signtool");

        var kitRoots = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Windows Kits", "10", "bin"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Kits", "10", "bin")
        };

        foreach (var root in kitRoots.Where(Directory.Exists))
        {
            // Folder names that parse as a Version sort numerically, so 10.1 comes before 9.5 even
            // though text order would reverse them. Names that do not parse count as 0.0 and go
            // last.
            var versionDirs = Directory.GetDirectories(root)
                .OrderByDescending(static d => ParseVersionOrZero(d));

            foreach (var versionDir in versionDirs)
            {
                var x64 = Path.Combine(versionDir, "x64", "signtool.exe");
                var x86 = Path.Combine(versionDir, "x86", "signtool.exe");

                if (File.Exists(x64))
                {
                    AddPath(x64);
                }

                if (File.Exists(x86))
                {
                    AddPath(x86);
                }
            }
        }

        return paths;

        static Version ParseVersionOrZero(string directoryPath)
            => Version.TryParse(Path.GetFileName(directoryPath), out var version)
                ? version
                : new Version(0, 0);
    }

    /// <summary>
    /// Builds the signtool command line: /sha1 picks the certificate by thumbprint from the My
    /// store, /sm switches to the machine store, /fd sets a SHA-256 file digest and /v makes the
    /// log output verbose. An RFC 3161 timestamp (/tr with /td SHA256) is added only when
    /// CYDETRA_SIGN_TIMESTAMP_URL is set, and the file path comes last.
    /// </summary>
    private static string BuildSignToolArguments(string thumbprint, string filePath, bool useMachineStore)
    {
        var timestampUrl = Environment.GetEnvironmentVariable("CYDETRA_SIGN_TIMESTAMP_URL");
        var arguments = new StringBuilder();
        arguments.Append("sign ");
        arguments.Append("/sha1 ").Append('"').Append(EscapeArgument(thumbprint)).Append('"').Append(' ');
        arguments.Append("/fd SHA256 ");
        arguments.Append("/s My ");

        if (useMachineStore)
        {
            arguments.Append("/sm ");
        }

        if (!string.IsNullOrWhiteSpace(timestampUrl))
        {
            arguments.Append("/tr ").Append('"').Append(timestampUrl).Append('"').Append(' ');
            arguments.Append("/td SHA256 ");
        }

        arguments.Append("/v ");
        arguments.Append('"').Append(filePath).Append('"');
        return arguments.ToString();
    }

    /// <summary>
    /// Reads the certificate from the file's embedded signature and compares its hash with the
    /// expected thumbprint, ignoring spaces and case. An unsigned or unreadable file makes
    /// CreateFromSignedFile throw, which gives false, as does any other exception.
    /// </summary>
    private static bool IsSignedByThumbprint(string filePath, string expectedThumbprint)
    {
        try
        {
            var certificate = X509Certificate.CreateFromSignedFile(filePath);
            if (certificate is null)
            {
                return false;
            }

            var signedHash = NormalizeThumbprint(certificate.GetCertHashString());
            return string.Equals(signedHash, NormalizeThumbprint(expectedThumbprint), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
