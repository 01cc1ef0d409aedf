/*
 * Contract for building a service that is authenticated, or null otherwise.
 */
using ObsaNo.XtremeApi.Interfaces.Services;

namespace ObsaNo.XtremeApi.Interfaces.Factories;

public interface IXtremeServiceFactory
{
	Task<IXtremeService?> CreateAsync(Uri baseUrl, string username, string password);
}
