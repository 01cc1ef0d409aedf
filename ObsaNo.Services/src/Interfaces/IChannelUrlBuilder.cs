using System;
using ObsaNo.DTO.Enums;
using ObsaNo.State.Interfaces;

namespace ObsaNo.Services.Interfaces;

/// <summary>
/// Contract for building playable URLs from a Channel entity and its parent Playlist.
/// </summary>
public interface IChannelUrlBuilder
{
    /// <summary>
    /// Resolves the playable URL for the given channel, looking it up from the
    /// channel and playlist stores. Returns <c>null</c> when the channel does not
    /// exist or its playlist is missing.
    /// </summary>
    /// <param name="channelId">The id of the channel to resolve.</param>
    /// <returns>Playable URI, or <c>null</c> if not resolvable.</returns>
    Uri? BuildChannelUrl(int channelId);
}
