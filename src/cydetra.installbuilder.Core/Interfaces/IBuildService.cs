using System;
using System.Threading;
using System.Threading.Tasks;
using cydetra.installbuilder.Core.Models;

namespace cydetra.installbuilder.Core.Interfaces;

/// <summary>
/// Orchestrates the build pipeline: publish -> artifacts -> signing.
/// </summary>
public interface IBuildService
{
    /// <summary>
    /// Progress is optional; Percent runs 0 to 100 and CurrentStep counts from 1.
    /// </summary>
    Task<BuildResult> BuildAsync(InstallerProject project, AppSettings settings, CancellationToken cancellationToken, IProgress<BuildProgress>? progress = null);
}
