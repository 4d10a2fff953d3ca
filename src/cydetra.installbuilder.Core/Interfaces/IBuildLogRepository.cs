/*
 * Declares asynchronous, cancellable storage for build logs: reading all logs recorded for one
 * project by its id, and adding a new log.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using cydetra.installbuilder.Core.Models;

namespace cydetra.installbuilder.Core.Interfaces;

public interface IBuildLogRepository
{
    Task<IReadOnlyList<BuildLog>> GetForProjectAsync(Guid projectId, CancellationToken cancellationToken);
    Task AddAsync(BuildLog log, CancellationToken cancellationToken);
}
