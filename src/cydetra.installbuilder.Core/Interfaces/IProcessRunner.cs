using System.Threading;
using System.Threading.Tasks;

namespace cydetra.installbuilder.Core.Interfaces;

/// <summary>
/// Thin abstraction over process execution to make tooling testable.
/// </summary>
public interface IProcessRunner
{
    /// <summary>
    /// Returns the exit code and captured output together, so callers decide what counts as
    /// failure.
    /// </summary>
    Task<(int ExitCode, string Output)> RunAsync(string fileName, string arguments, string? workingDirectory, CancellationToken cancellationToken);
}
