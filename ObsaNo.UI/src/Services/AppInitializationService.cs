/*
 * Runs every registered async initializer at the same time and flips the reactive IsInitialized
 * flag to true once all of them have finished.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObsaNo.Common.Interfaces;
using ObsaNo.Services.Interfaces;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace ObsaNo.UI.Services;

public partial class AppInitializationService : ReactiveObject, IAppInitializationService
{
    private readonly IEnumerable<IAsyncInitializer> _asyncInitializers;
    
    [Reactive]
    private bool _isInitialized;

    public AppInitializationService(IEnumerable<IAsyncInitializer> asyncInitializers)
    {
        IsInitialized = false;
        _asyncInitializers = asyncInitializers;
    }

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // Resets the flag so a repeated call reports false while it runs.
        IsInitialized = false;
        // If any initializer throws or is cancelled, the await rethrows and IsInitialized stays
        // false.
        await Task.WhenAll(_asyncInitializers.Select(x => x.InitializeAsync(cancellationToken)));
        IsInitialized = true;
    }
}
