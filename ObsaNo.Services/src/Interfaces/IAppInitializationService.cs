/*
 * Contract for cancellable asynchronous startup, plus a flag reporting whether it completed.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ObsaNo.Services.Interfaces;

public interface IAppInitializationService
{
    bool IsInitialized { get; }

    Task InitializeAsync(CancellationToken cancellationToken);
}
