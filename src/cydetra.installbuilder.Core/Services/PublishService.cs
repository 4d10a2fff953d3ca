/*
 * Builds and runs a "dotnet publish" command in Release configuration into a fresh timestamped
 * folder. The output folder, publish mode and working directory each fall back from project values
 * to settings or derived defaults. Every quoted value goes through EscapeArgument. The result
 * carries the exit status, the folder used and the combined tool output.
 */
using System.Text;
using cydetra.installbuilder.Core.Interfaces;
using cydetra.installbuilder.Core.Models;

namespace cydetra.installbuilder.Core.Services;

public sealed class PublishService : IPublishService
{
    private readonly IProcessRunner _processRunner;

    public PublishService(IProcessRunner processRunner) => _processRunner = processRunner;

    public async Task<PublishResult> PublishAsync(InstallerProject project, AppSettings settings, CancellationToken cancellationToken)
    {
        // Fallback order: the project's path, then the settings default, then
        // Desktop\cydetra.installbuilder\<project name>.
        var outputRoot = string.IsNullOrWhiteSpace(project.OutputPath) ? settings.DefaultOutputPath : project.OutputPath;
        if (string.IsNullOrWhiteSpace(outputRoot))
        {
            outputRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "cydetra.installbuilder", project.Name);
        }

        // The UTC timestamp is taken to the second, so two publishes started in the same second
        // share one folder.
        var publishDir = Path.Combine(outputRoot, $"publish-{DateTime.UtcNow:yyyyMMdd-HHmmss}");
        Directory.CreateDirectory(publishDir);

        var args = new StringBuilder();
        args.Append("publish ");
        args.Append('"').Append(EscapeArgument(project.SourcePath)).Append('"');
        args.Append(" -c Release");
        args.Append(" -o ").Append('"').Append(EscapeArgument(publishDir)).Append('"');

        if (!string.IsNullOrWhiteSpace(project.TargetFramework))
        {
            args.Append(" -f ").Append('"').Append(EscapeArgument(project.TargetFramework)).Append('"');
        }

        if (!string.IsNullOrWhiteSpace(project.RuntimeIdentifier))
        {
            args.Append(" -r ").Append('"').Append(EscapeArgument(project.RuntimeIdentifier)).Append('"');
        }

        // A blank project mode inherits the settings mode, which defaults to "None".
        var publishMode = string.IsNullOrWhiteSpace(project.PublishMode) ? settings.DefaultPublishMode : project.PublishMode;
        if (string.Equals(publishMode, "SingleFileSelfContained", StringComparison.OrdinalIgnoreCase))
        {
            args.Append(" -p:PublishSingleFile=true");
            args.Append(" -p:SelfContained=true");
        }
        else if (string.Equals(publishMode, "SingleFileFrameworkDependent", StringComparison.OrdinalIgnoreCase))
        {
            args.Append(" -p:PublishSingleFile=true");
            args.Append(" -p:SelfContained=false");
        }
        else if (string.Equals(publishMode, "None", StringComparison.OrdinalIgnoreCase))
        {
            // Explicitly disable single-file output even if project defines it globally.
            args.Append(" -p:PublishSingleFile=false");
        }

        if (project.IncludeSymbols)
        {
            args.Append(" -p:IncludeSymbols=true -p:SymbolPackageFormat=snupkg");
        }

        args.Append(" --nologo");

        // A directory is used as it is; for a file path such as a .csproj, the file's containing
        // folder becomes the working directory.
        var workingDirectory = Directory.Exists(project.SourcePath)
            ? project.SourcePath
            : Path.GetDirectoryName(project.SourcePath) ?? Environment.CurrentDirectory;

        var (exitCode, output) = await _processRunner.RunAsync("dotnet", args.ToString(), workingDirectory, cancellationToken).ConfigureAwait(false);

        return new PublishResult
        {
            Succeeded = exitCode == 0,
            PublishDirectory = publishDir,
            LogOutput = output
        };
    }

    /// <summary>
    /// Escapes a value for the Windows command-line rules that apply inside double quotes.
    /// Backslashes directly before a quote are doubled and the quote itself is escaped. Trailing
    /// backslashes are doubled so they cannot escape the closing quote. Null or empty input gives
    /// an empty string.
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

            // Example: for a\"b the quote is reached with backslashes = 1, so 3 backslashes are
            // written before it, giving a\\\"b.
            builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            builder.Append(c);
        }

        // Example: C:\out\ ends with one pending backslash and becomes C:\out\\, so the caller's
        // closing quote still ends the argument.
        builder.Append('\\', backslashes * 2);
        return builder.ToString();
    }
}
