/*
 * Registers the player, video quality and channel URL services as singletons, so each consumer of
 * an interface shares one instance. The channel and playlist stores that ChannelUrlBuilder needs
 * must also be in the container.
 */
using ObsaNo.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace ObsaNo.Services.IocConfig;

public static class ServiceExtensions
{
    public static IServiceCollection RegisterServices(this IServiceCollection services)
    {
        return services
                .AddSingleton<IPlayerService, PlayerService>()
                .AddSingleton<IVideoQualityResolver, VideoQualityResolver>()
                .AddSingleton<IChannelUrlBuilder, ChannelUrlBuilder>()
            ;
    }
}
