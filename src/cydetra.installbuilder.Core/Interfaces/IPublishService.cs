using System.Threading;
using System.Threading.Tasks;
using cydetra.installbuilder.Core.Models;

namespace cydetra.installbuilder.Core.Interfaces;

/// <summary>
/// Publishes application artifacts for a .NET project.
/// </summary>
public interface IPublishService
{
    /// <summary>
    /// Runs <c>dotnet publish</c> and returns the result with log output.
    /// </summary>
    Task<PublishResult> PublishAsync(InstallerProject project, AppSettings settings, CancellationToken cancellationToken);
}
