/*
 * Runs an external program without a shell or window and returns its exit code together with
 * stdout and stderr merged into one text. Output is collected line by line through the async read
 * events, whose read loops can only begin after Start. A start failure comes back as exit code -1
 * with a message instead of an exception.
 */
using System.Diagnostics;
using System.Text;
using cydetra.installbuilder.Core.Interfaces;

namespace cydetra.installbuilder.Core.Services;

public sealed class ProcessRunner : IProcessRunner
{
    public async Task<(int ExitCode, string Output)> RunAsync(string fileName, string arguments, string workingDirectory, CancellationToken cancellationToken)
    {
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = new Process { StartInfo = psi };
        var outputBuilder = new StringBuilder();

        // A null Data marks end of stream and is skipped so no blank trailing line is appended. Both
        // handlers run on their own threads, so each append takes the builder's lock.
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is not null)
            {
                lock (outputBuilder)
                {
                    outputBuilder.AppendLine(e.Data);
                }
            }
        };

        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not null)
            {
                lock (outputBuilder)
                {
                    outputBuilder.AppendLine(e.Data);
                }
            }
        };

        try
        {
            if (!process.Start())
            {
                return (-1, "Failed to start process.");
            }
        }
        catch (Exception ex)
        {
            // A missing executable, such as "signtool" not found on PATH, ends up here, so callers
            // get an ordinary failed result and can try their next option.
            return (-1, ex.Message);
        }

        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // Cancellation ends the wait by throwing. Lines from the two streams appear in arrival
        // order, not grouped by stream.
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        return (process.ExitCode, outputBuilder.ToString());
    }
}
