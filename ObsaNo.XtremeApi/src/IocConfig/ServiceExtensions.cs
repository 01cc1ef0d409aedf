/*
 * Registers the service factory, the HTTP fetcher and the channel mapper as singletons, so every
 * service the factory creates shares one instance of each. Resolving the HTTP fetcher also needs
 * an IHttpClientFactory to be registered.
 */
using ObsaNo.XtremeApi.DataFetchers;
using ObsaNo.XtremeApi.Factories;
using ObsaNo.XtremeApi.Interfaces.DataFetchers;
using ObsaNo.XtremeApi.Interfaces.Factories;
using ObsaNo.XtremeApi.Interfaces.Mappers;
using ObsaNo.XtremeApi.Mappers;
using Microsoft.Extensions.DependencyInjection;

namespace ObsaNo.XtremeApi.IocConfig;

public static class ServiceExtensions
{
	public static IServiceCollection RegisterXtremeApiServices(this IServiceCollection services)
	{
		services.AddSingleton<IXtremeServiceFactory, XtremeServiceFactory>();
		services.AddSingleton<IXtremeApiDataFetcher, HttpXtremeApiDataFetcher>();
		services.AddSingleton<IChannelMapper, ChannelMapper>();

		return services;
	}
}
