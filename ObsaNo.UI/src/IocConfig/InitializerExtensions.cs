/*
 * Resolves the app initialization service from a new scope and awaits its startup work; the scope
 * is disposed once that work completes or throws.
 */
using ObsaNo.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace ObsaNo.UI.IocConfig;

public static class InitializerExtensions
{
    public static async Task InitializeServicesAsync(this IServiceProvider services, CancellationToken cancellationToken = default)
    {
        using var scope = services.CreateScope();
        var appInitService = scope.ServiceProvider.GetRequiredService<IAppInitializationService>();

        await appInitService.InitializeAsync(cancellationToken);
    }
}
