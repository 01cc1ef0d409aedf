/*
 * Plays a channel when the player service requests it: it looks the channel up in the cache,
 * resets the quality, builds the stream URI and sets Source. IsPlayingGroup and PlayingTitle are
 * derived from the playing channel. The view reports playback state and video height back, and the
 * height is resolved to a quality that is also saved to the channel store.
 */
using System.Reactive.Linq;
using ObsaNo.DTO.Enums;
using ObsaNo.DTO.Models.Entities;
using ObsaNo.Services.Interfaces;
using ObsaNo.State.Interfaces;
using ObsaNo.UI.Interfaces.Common;
using ObsaNo.UI.ViewModels.Entities;
using DynamicData;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace ObsaNo.UI.ViewModels.Player;
using Channel = ObsaNo.DTO.Models.Entities.Channel;

public partial class MediaVideoPlayerViewModel : ViewModelBase
{
    private readonly ISerializableViewModelCache<ChannelViewModel> _channelSerializableViewModelCache;
    private readonly IStore<Channel> _channelStore;
    private readonly IChannelUrlBuilder _channelUrlBuilder;
    private readonly IPlayerService _playerService;
    private readonly IVideoQualityResolver _videoQualityResolver;

    [Reactive(SetModifier = AccessModifier.Private)]
    private Uri _source;

    [Reactive(SetModifier = AccessModifier.Private)]
    private ChannelViewModel _playingChannelViewModel;

    [Reactive]
    private bool _isPlaying;

    [Reactive(SetModifier = AccessModifier.Private)]
    private bool _isVideoViewVisible;

    [ObservableAsProperty]
    public partial bool IsPlayingGroup { get; }

    [ObservableAsProperty]
    public partial string PlayingTitle { get; }

    [Reactive(SetModifier = AccessModifier.Private)]
    private VideoQuality _currentVideoQuality;

    public MediaVideoPlayerViewModel(ISerializableViewModelCache<ChannelViewModel> channelSerializableViewModelCache,
        IStore<Channel> channelStore, IChannelUrlBuilder channelUrlBuilder, IVideoQualityResolver videoQualityResolver,
        IPlayerService playerService)
    {
        _channelSerializableViewModelCache = channelSerializableViewModelCache;
        _channelStore = channelStore;
        _channelUrlBuilder = channelUrlBuilder;
        _videoQualityResolver = videoQualityResolver;
        _playerService = playerService;
        // Every request emitted after construction switches the channel through
        // OnChannelChangeRequest.
        _playerService.ChangeChannelRequests.Subscribe(OnChannelChangeRequest);

        // True when the playing channel has a group id. The nested WhenAnyValue path also reacts
        // when PlayingChannelViewModel itself is replaced.
        _isPlayingGroupHelper = this.WhenAnyValue(x => x.PlayingChannelViewModel.ChannelGroupId)
            .Select(groupId => groupId.HasValue)
            .ToProperty(this, x => x.IsPlayingGroup);

        // The group name wins when it is non-empty; for example, GroupName "" and Name "News"
        // gives "News".
        _playingTitleHelper = this.WhenAnyValue(x => x.PlayingChannelViewModel.GroupName,
            x => x.PlayingChannelViewModel.Name)
            .Select(names => !string.IsNullOrEmpty(names.Property1) ? names.Property1 : names.Property2)
            .ToProperty(this, x => x.PlayingTitle);
    }

    public void NotifyPlaybackStateChanged(bool isPlaying)
    {
        IsPlaying = isPlaying;
    }

    public void NotifyVideoHeightChanged(int height)
    {
        // Non-positive heights are ignored, as is the case with no channel, so the uint cast below
        // never receives a negative value.
        if (height <= 0 || _playingChannelViewModel == null)
            return;
        var quality = _videoQualityResolver.ResolveFromHeight((uint)height);
        CurrentVideoQuality = quality;
        _channelStore.UpdateAsync(_playingChannelViewModel.Id, channel => channel.VideoQuality = quality);
    }

    /// <summary>
    /// Returns true only when Stop has cleared Source and a channel was played before; in that case
    /// it replays that channel.
    /// </summary>
    public bool RestartIfStopped()
    {
        if (Source != null || _playingChannelViewModel == null)
            return false;

        OnChannelChangeRequest(_playingChannelViewModel.Id);
        return true;
    }

    [ReactiveCommand]
    private void Stop()
    {
        IsPlaying = false;
        Source = null;
    }

    private void OnChannelChangeRequest(int channelId)
    {
        // Unknown ids are ignored, leaving the current channel and Source untouched.
        var playingChannel = _channelSerializableViewModelCache.Items.Lookup(channelId);
        if (!playingChannel.HasValue)
            return;
        PlayingChannelViewModel = playingChannel.Value;
        // Reset so the previous channel's quality is not shown until the view reports a new
        // height.
        CurrentVideoQuality = VideoQuality.Unknown;

        var channelUri = _channelUrlBuilder.BuildChannelUrl(channelId);

        // With no URI, the new channel becomes the playing channel and the previous stream stops.
        if (channelUri == null)
        {
            Source = null;
            return;
        }

        IsVideoViewVisible = true;
        Source = channelUri;
    }
}
