using System.Threading;
using System.Threading.Tasks;

namespace cydetra.installbuilder.Core.Interfaces;

public interface IVelopackService
{
    /// <summary>
    /// Returns a flag, a message and optional tool log output.
    /// </summary>
    Task<(bool Succeeded, string Message, string? LogOutput)> PackAsync(string? vpkPath, string packId, string version, string title, string authors, string mainExe, string packDir, string outputDir, CancellationToken cancellationToken);
}
