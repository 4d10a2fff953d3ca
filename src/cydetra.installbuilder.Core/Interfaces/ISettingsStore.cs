/*
 * Declares cancellable, asynchronous loading and saving of the application settings as one object.
 */
using System.Threading;
using System.Threading.Tasks;
using cydetra.installbuilder.Core.Models;

namespace cydetra.installbuilder.Core.Interfaces;

public interface ISettingsStore
{
    Task<AppSettings> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken);
}
