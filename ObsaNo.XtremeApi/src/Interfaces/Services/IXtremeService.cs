/*
 * Public contract for reading a server's channels and building stream addresses. Authentication
 * sits on a separate internal interface and is kept out of this public contract.
 */
using ObsaNo.DTO.Models.Entities;
using ObsaNo.DTO.Models.Results;
using ObsaNo.DTO.Models.Xtreme;

namespace ObsaNo.XtremeApi.Interfaces.Services;

public interface IXtremeService
{
	Uri BuildStreamUri(int streamId, string extension);

	Task<PlaylistFetcherResult> GetChannelsAsync(CancellationToken cancellationToken = default);
}

internal interface IXtremeServiceInternal
{
	Task<AuthenticationResponse?> AuthenticateAsync(CancellationToken cancellationToken = default);
}
