/*
 * Asynchronous start-up work a service performs, which the token can cancel.
 */
namespace ObsaNo.Common.Interfaces;

public interface IAsyncInitializer
{
	Task InitializeAsync(CancellationToken cancellationToken);
}
