/*
 * Fetches raw response text from the player API over HTTP. GetRawDataAsync builds a GET address
 * from the base URL, the credentials and the action, sends it with a client from the injected
 * factory, and returns the body as a string. Any non-success status code throws from
 * EnsureSuccessStatusCode instead of returning text.
 */
using ObsaNo.Common.Extensions;
using ObsaNo.XtremeApi.Enum;
using ObsaNo.XtremeApi.Interfaces.DataFetchers;
using Microsoft.AspNetCore.WebUtilities;

namespace ObsaNo.XtremeApi.DataFetchers;

public class HttpXtremeApiDataFetcher : IXtremeApiDataFetcher
{
	private readonly IHttpClientFactory _httpClientFactory;

	public HttpXtremeApiDataFetcher(IHttpClientFactory httpClientFactory)
	{
		_httpClientFactory = httpClientFactory;
	}

	public async Task<string> GetRawDataAsync(XtremeApiActions xtremeApiAction,
		Uri baseUrl,
		string username,
		string password,
		CancellationToken cancellationToken)
	{
		var client = _httpClientFactory.CreateClient();

		var request = BuildPlayerApiRequest(xtremeApiAction, baseUrl, username, password);

		using var response = await client.GetAsync(request, cancellationToken);
		response.EnsureSuccessStatusCode();

		return await response.Content.ReadAsStringAsync(cancellationToken);
	}

	private string BuildPlayerApiRequest(XtremeApiActions xtremeApiAction, 
		Uri baseUrl, 
		string username, 
		string password,
		IDictionary<string, string?>? additionalParameters = null)
	{
		var queryParameters = new Dictionary<string, string?>
		{
			["username"] = username,
			["password"] = password
		};

		// Authenticate sends only the credentials; every other action also adds its snake-case
		// name as the action parameter.
		if (xtremeApiAction != XtremeApiActions.Authenticate)
		{
			queryParameters["action"] = xtremeApiAction.ToSnakeCase();
		}

		if (additionalParameters != null)
		{
			// Extra parameters overwrite entries with the same key, including the credentials.
			foreach (var (key, value) in additionalParameters)
				queryParameters[key] = value;
		}

		// The base URL's text is joined directly to the file name, so it needs a trailing slash,
		// as in base/player_api.php.
		return QueryHelpers.AddQueryString($"{baseUrl}player_api.php", queryParameters);
	}
}
