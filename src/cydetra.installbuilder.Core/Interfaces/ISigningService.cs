/*
 * Declares signing a list of files with an optional certificate thumbprint, reporting success and
 * a message.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace cydetra.installbuilder.Core.Interfaces;

public interface ISigningService
{
    Task<(bool Succeeded, string Message)> SignFilesAsync(string? certificateThumbprint, IReadOnlyList<string> filePaths, CancellationToken cancellationToken);
}
