/*
 * Resolves a channel id to a playable URI by looking up the channel, then its parent playlist, in
 * the shared stores. M3u playlists use the channel's stored URL unchanged. Xtreme playlists build
 * a live-stream path from the playlist's source, username, password and the channel's URL. A
 * missing channel, a missing playlist or any other source type yields null.
 */
using System;
using ObsaNo.DTO.Enums;
using ObsaNo.DTO.Models.Entities;
using ObsaNo.Services.Interfaces;
using ObsaNo.State.Interfaces;
using DynamicData;

namespace ObsaNo.Services;

public class ChannelUrlBuilder : IChannelUrlBuilder
{
    private readonly IStore<Channel> _channelStore;
    private readonly IStore<Playlist> _playlistStore;

    public ChannelUrlBuilder(IStore<Channel> channelStore, IStore<Playlist> playlistStore)
    {
        _channelStore = channelStore;
        _playlistStore = playlistStore;
    }

    public Uri? BuildChannelUrl(int channelId)
    {
        var channelOption = _channelStore.Items.Lookup(channelId);
        if (!channelOption.HasValue) return null;

        var channel = channelOption.Value;
        var playlistOption = _playlistStore.Items.Lookup(channel.PlaylistId);
        if (!playlistOption.HasValue) return null;

        var playlist = playlistOption.Value;

        // The Uri constructor throws, rather than returning null, for text it cannot parse.
        if (playlist.SourceType == PlaylistSourceType.M3u) return new Uri(channel.Url);
        if (playlist.SourceType == PlaylistSourceType.Xtreme) return BuildXtremeUrl(playlist, channel);

        return null;
    }

    private Uri BuildXtremeUrl(Playlist playlist, Channel channel)
    {
        // Xtreme Codes API: {source}/live/{username}/{password}/{channel url}.m3u8
        return new Uri($"{playlist.Source}/live/{playlist.Username}/{playlist.Password}/{channel.Url}.m3u8");
    }
}
