/*
 * Contract for fetching the raw response string of one action from a server.
 */
using ObsaNo.XtremeApi.Enum;

namespace ObsaNo.XtremeApi.Interfaces.DataFetchers;
public interface IXtremeApiDataFetcher
{
	Task<string> GetRawDataAsync(XtremeApiActions xtremeApiAction,
		Uri baseUrl, 
		string username, 
		string password,
		CancellationToken cancellationToken);
}
