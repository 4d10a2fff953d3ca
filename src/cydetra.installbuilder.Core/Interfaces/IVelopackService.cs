using System.Threading;
using System.Threading.Tasks;

namespace cydetra.installbuilder.Core.Interfaces;

public interface IVelopackService
{
    /// <summary>
    /// Returns a flag, the path of the produced setup exe (empty when none) and the tool's log
    /// output.
    /// </summary>
    Task<(bool Succeeded, string InstallerPath, string Log)> PackAsync(string? vpkPath, string packId, string version, string title, string authors, string mainExe, string packDir, string outputDir, CancellationToken cancellationToken);
}
