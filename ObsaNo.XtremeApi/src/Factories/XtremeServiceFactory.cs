/*
 * Builds services bound to one server and one set of credentials, giving each the same injected
 * logger, fetcher and mapper. CreateAsync authenticates first and returns null when that yields no
 * response.
 */
using ObsaNo.XtremeApi.Interfaces.DataFetchers;
using ObsaNo.XtremeApi.Interfaces.Factories;
using ObsaNo.XtremeApi.Services;
using Microsoft.Extensions.Logging;
using ObsaNo.XtremeApi.Interfaces.Services;
using ObsaNo.XtremeApi.Interfaces.Mappers;

namespace ObsaNo.XtremeApi.Factories;

public class XtremeServiceFactory : IXtremeServiceFactory
{
	private readonly ILogger<XtremeService> _logger;
	private readonly IXtremeApiDataFetcher _xtremeApiDataFetcher;
	private readonly IChannelMapper _channelMapper;

	public XtremeServiceFactory(ILogger<XtremeService> logger, 
		IXtremeApiDataFetcher xtremeApiDataFetcher,
		IChannelMapper channelMapper)
	{
		_logger = logger;
		_xtremeApiDataFetcher = xtremeApiDataFetcher;
		_channelMapper = channelMapper;
	}

	public async Task<IXtremeService?> CreateAsync(
		Uri baseUrl,
		string username,
		string password)
	{
		var service = new XtremeService(_logger, _xtremeApiDataFetcher, _channelMapper, baseUrl, username, password);
		// This also stores the allowed output formats that BuildStreamUri checks, so it has to run
		// before the service is handed out.
		var authResponse = await service.AuthenticateAsync();
		return authResponse is null ? null : service;
	}
}
