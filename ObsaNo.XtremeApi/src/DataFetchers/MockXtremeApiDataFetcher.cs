using ObsaNo.XtremeApi.Enum;
using ObsaNo.XtremeApi.Interfaces.DataFetchers;

namespace ObsaNo.XtremeApi.DataFetchers;

public class MockXtremeApiDataFetcher : IXtremeApiDataFetcher
{
	public async Task<string> GetRawDataAsync(XtremeApiActions xtremeApiAction, 
		Uri baseUrl, 
		string username, 
		string password, 
		CancellationToken cancellationToken)
	{
		// filePath is the path of the JSON file.
		var filePath = Path.Combine(
			AppContext.BaseDirectory,
			"Mock", "Data",
			$"Mock{xtremeApiAction}.json");

		await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);

		// Asynchronously read the file content.
		return await File.ReadAllTextAsync(filePath, cancellationToken);
	}
}
