/*
 * Presents a set of channel view models as one group row in the channel list. The constructor
 * binds the member cache into Channels, sorted by video quality descending and then by name, and
 * watches the group store for this id to keep Name current. Each member change set goes through
 * the shared MembersChanged stream into Update, which recomputes the count, quality range,
 * visibility and playback channel from the full member list. Dispose ends the member and name
 * subscriptions.
 */
using ObsaNo.DTO.Enums;
using ObsaNo.DTO.Models.Entities;
using ObsaNo.UI.Interfaces.Common;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ObsaNo.State.Interfaces;

namespace ObsaNo.UI.ViewModels.Entities;

public partial class ChannelGroupViewModel : ReactiveObject, IChannelListItem, IDisposable
{
    private readonly CompositeDisposable _disposables = new();
    private readonly ReadOnlyObservableCollection<ChannelViewModel> _channels;

    [ObservableAsProperty]
    public partial string Name { get; }

    [Reactive(SetModifier = AccessModifier.Private)]
    private int _channelCount;

    [Reactive(SetModifier = AccessModifier.Private)]
    private bool _hasHiddenChannels;

    [Reactive(SetModifier = AccessModifier.Private)]
    private bool _hasQualityRange;

    [Reactive(SetModifier = AccessModifier.Private)]
    private VideoQuality _minVideoQuality;

    [Reactive(SetModifier = AccessModifier.Private)]
    private ChannelViewModel _playbackChannel;

    [Reactive(SetModifier = AccessModifier.Private)]
    private VideoQuality _videoQuality;

    [Reactive(SetModifier = AccessModifier.Private)]
    private Visibility _visibility;

    public ChannelGroupViewModel(int id, IObservableCache<ChannelViewModel, int> members,
        IStore<ChannelGroup> channelGroupStore)
    {
        this.Id = id;
        // Channels stays sorted with the highest VideoQuality first and ties ordered by name, the
        // same order Update uses, so the first listed visible channel is the one Update picks for
        // playback.
        this._disposables.Add(members
            .Connect()
            .SortAndBind(
                out this._channels,
                SortExpressionComparer<ChannelViewModel>.Descending(c => c.VideoQuality)
                    .ThenByAscending(c => c.Name))
            .Subscribe());
        // If the group is removed from the store, Name falls back to an empty string instead of
        // keeping the old name.
        this._nameHelper = channelGroupStore.Items
            .Watch(id)
            .Select(change =>
                change.Reason == ChangeReason.Remove
                    ? string.Empty
                    : change.Current.Name)
            .ToProperty(this, x => x.Name);
        // Publish and RefCount let Update and any outside subscriber share one connection to the
        // member cache rather than opening one per subscriber.
        this.MembersChanged = members
            .Connect()
            .Select(_ => Unit.Default)
            .Publish()
            .RefCount();
        this._disposables.Add(this.MembersChanged
            .Subscribe(_ => this.Update(members.Items)));
    }

    public int Id { get; }

    public IObservable<Unit> MembersChanged { get; }

    private void Update(IEnumerable<ChannelViewModel> members)
    {
        List<ChannelViewModel> channels = members
            .OrderByDescending(c => c.VideoQuality)
            .ThenBy(c => c.Name)
            .ToList();

        this.ChannelCount = channels.Count;

        // DefaultIfEmpty makes an empty group report the enum's default value for both max and min
        // quality instead of throwing, so HasQualityRange is then false.
        this.VideoQuality = channels
            .Select(c => c.VideoQuality)
            .DefaultIfEmpty()
            .Max();
        this.MinVideoQuality = channels
            .Select(c => c.VideoQuality)
            .DefaultIfEmpty()
            .Min();
        this.HasQualityRange = this.MinVideoQuality != this.VideoQuality;
        this.HasHiddenChannels = channels.Any(c => c.Visibility == Visibility.Hidden);
        // A group is Visible when at least one member is not hidden; two hidden members and one
        // visible member give Visible with HasHiddenChannels true.
        this.Visibility = channels.Any(c => c.Visibility != Visibility.Hidden) ? Visibility.Visible : Visibility.Hidden;
        this.PlaybackChannel = channels.FirstOrDefault(c => c.Visibility != Visibility.Hidden)
                               ?? channels.FirstOrDefault()!;
    }

    public ReadOnlyObservableCollection<ChannelViewModel> Channels => this._channels;
    IReadOnlyCollection<ChannelViewModel> IChannelListItem.Channels => this._channels;
    /// <summary>
    /// The g prefix keeps group keys apart from channel keys, which use c; group 7 gives g7.
    /// </summary>
    public string RowKey => $"g{this.Id}";
    public bool IsGroup => true;

    public void Dispose()
    {
        this._disposables.Dispose();
        this._nameHelper.Dispose();
    }
}
