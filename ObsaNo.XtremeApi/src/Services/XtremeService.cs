/*
 * Talks to one server with fixed credentials. Each action is fetched as raw text through the
 * injected fetcher and deserialized from JSON, with property names matched regardless of case.
 * AuthenticateAsync must run first, because it stores the allowed output formats that
 * BuildStreamUri checks; the factory makes this call before it returns the service.
 * GetChannelsAsync fetches categories and then streams, one after the other, and passes both to
 * the mapper. Fetch and parse errors are logged and rethrown.
 */
using ObsaNo.DTO.Models.Entities;
using ObsaNo.DTO.Models.Results;
using ObsaNo.DTO.Models.Xtreme;
using ObsaNo.XtremeApi.Enum;
using ObsaNo.XtremeApi.Interfaces.DataFetchers;
using ObsaNo.XtremeApi.Interfaces.Mappers;
using ObsaNo.XtremeApi.Interfaces.Services;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using Channel = ObsaNo.DTO.Models.Xtreme.Channel;

namespace ObsaNo.XtremeApi.Services;

public class XtremeService : IXtremeService, IXtremeServiceInternal
{
	private readonly ILogger<XtremeService> _logger;
	private readonly IXtremeApiDataFetcher _xtremeApiDataFetcher;
	private readonly IChannelMapper _channelMapper;

	private readonly Uri _baseUrl;
	private readonly string _username;
	private readonly string _password;

	private readonly JsonSerializerOptions _jsonSerializerOptions = new()
	{
		PropertyNameCaseInsensitive = true
	};

	/// <summary>
	/// Set by AuthenticateAsync; BuildStreamUri needs it to have run.
	/// </summary>
	private List<string> _allowedFormats;

	public XtremeService(ILogger<XtremeService> logger, 
		IXtremeApiDataFetcher xtremeApiDataFetcher, 
		IChannelMapper channelMapper,
		Uri baseUrl,
		string username,
		string password)
	{
		_logger = logger;
		_xtremeApiDataFetcher = xtremeApiDataFetcher;
		_channelMapper = channelMapper;

		_baseUrl = baseUrl;
		_username = username;
		_password = password;
	}

	public Uri BuildStreamUri(int streamId, string extension)
	{
		// Relative resolution drops the last path segment of a base without a trailing slash. So
		// base/ with stream 42 and extension ts gives base/live/user/pass/42.ts.
		if (!Uri.TryCreate(_baseUrl.AbsoluteUri, UriKind.Absolute, out var baseUri))
		{
			throw new ArgumentException("Invalid base URL.", nameof(_baseUrl));
		}

		// The check is exact and case-sensitive, so "TS" fails when the server lists "ts".
		if (!_allowedFormats.Contains(extension))
		{
			throw new ArgumentException($"Invalid extension {extension}. Allowed formats are {string.Join(", ", _allowedFormats)}", nameof(extension));
		}

		// Construct the relative path you want
		var relativePath = $"live/{_username}/{_password}/{streamId}.{extension}";

		// Combine base URL with relative path
		return new Uri(baseUri, relativePath);
	}

	public async Task<AuthenticationResponse?> AuthenticateAsync(CancellationToken cancellationToken = default)
	{
		var response = await GetAsync<AuthenticationResponse>(XtremeApiActions.Authenticate, cancellationToken);
		// Null only when the body is the JSON literal null; fetch and parse failures throw
		// instead.
		if (response != null)
		{
			_allowedFormats = response.UserInfo.AllowedOutputFormats;
		}
		return response;
	}

	public async Task<PlaylistFetcherResult> GetChannelsAsync(CancellationToken cancellationToken = default)
	{
		// If categories come back null, the mapper still maps the channels, but without tags.
		var categories = await GetXtremeCategoriesAsync(cancellationToken);
		var streams = await GetXtremeChannelsAsync(cancellationToken);

		if (streams != null)
		{
			return _channelMapper.ParseChannels(streams, categories);
		}

		// Streams were the JSON literal null, so the result is empty even if categories arrived.
		return new PlaylistFetcherResult() { Channels = [], Tags = [] };
	}

	private async Task<IList<Channel>?> GetXtremeChannelsAsync(CancellationToken cancellationToken = default)
	{
		return await GetAsync<IList<Channel>>(XtremeApiActions.GetLiveStreams, cancellationToken);
	}

	private async Task<IList<Category>?> GetXtremeCategoriesAsync(CancellationToken cancellationToken = default)
	{
		return await GetAsync<IList<Category>>(XtremeApiActions.GetLiveCategories, cancellationToken);
	}

	private async Task<T?> GetAsync<T>(XtremeApiActions xtremeApiAction, CancellationToken cancellationToken)
	{
		try
		{
			var rawData = await _xtremeApiDataFetcher.GetRawDataAsync(
				xtremeApiAction,
				_baseUrl,
				_username,
				_password,
				cancellationToken);

			// Malformed JSON throws here and is handled by the catch below.
			return JsonSerializer.Deserialize<T>(rawData, _jsonSerializerOptions);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Exception raised getting channels");
			// A bare throw keeps the original exception and its stack trace for the caller.
			throw;
		}
	}
}
