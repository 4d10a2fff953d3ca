/*
 * Declares asynchronous, cancellable storage for installer projects keyed by Guid: listing them
 * all, fetching one, saving and deleting by id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using cydetra.installbuilder.Core.Models;

namespace cydetra.installbuilder.Core.Interfaces;

public interface IProjectRepository
{
    Task<IReadOnlyList<InstallerProject>> GetAllAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The nullable return type lets an unknown id yield no project.
    /// </summary>
    Task<InstallerProject?> GetByIdAsync(Guid id, CancellationToken cancellationToken);
    Task AddOrUpdateAsync(InstallerProject project, CancellationToken cancellationToken);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken);
}
