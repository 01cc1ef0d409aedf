/*
 * Holds one channel's fields, copied from a Channel model by ParseModel, and also acts as a
 * one-channel list item so that groups and single channels share the IChannelListItem shape. The
 * constructor links Tags to the tag cache through channel-tag rows and derives GroupName from the
 * group store, following whichever ChannelGroupId is current.
 */
using ObsaNo.DTO.Enums;
using ObsaNo.DTO.Interfaces;
using ObsaNo.DTO.Models.Entities;
using ObsaNo.UI.Interfaces.Common;
using ObsaNo.UI.Helpers;
using DynamicData;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ObsaNo.State.Interfaces;

namespace ObsaNo.UI.ViewModels.Entities;
using Channel = ObsaNo.DTO.Models.Entities.Channel;

public partial class ChannelViewModel : ReactiveObject, ISerializableViewModel<Channel>, IIdentifier, IChannelListItem
{
    [Reactive(SetModifier = AccessModifier.Private)]
    private int? _channelGroupId;

    [Reactive(SetModifier = AccessModifier.Private)]
    private int _id;

    [Reactive(SetModifier = AccessModifier.Private)]
    private string _logoUrl;

    [Reactive(SetModifier = AccessModifier.Private)]
    private string _name = string.Empty;

    [Reactive(SetModifier = AccessModifier.Private)]
    private int _playlistId;

    [Reactive(SetModifier = AccessModifier.Private)]
    private ReadOnlyObservableCollection<TagViewModel> _tags;

    [Reactive(SetModifier = AccessModifier.Private)]
    private string _url;

    [Reactive(SetModifier = AccessModifier.Private)]
    private VideoQuality _videoQuality;

    [Reactive(SetModifier = AccessModifier.Private)]
    private Visibility _visibility;

    [ObservableAsProperty] public partial string GroupName { get; }

    public ChannelViewModel(ISerializableViewModelCache<TagViewModel> tagSerializableViewModelCache,
        IStore<ChannelTag> channelTagStore, IStore<ChannelGroup> channelGroupStore)
    {
        // Tags comes from the tag cache and the channel-tag store, with each channel-tag row's
        // ChannelId and TagId given as the join keys, following the Id that ParseModel sets.
        tagSerializableViewModelCache.Items.BindManyToMany(channelTagStore.Items,
            this.WhenAnyValue(x => x.Id),
            ct => ct.ChannelId,
            ct => ct.TagId,
            out this._tags);
        // Each new ChannelGroupId starts a new store watch and Switch drops the previous one, so a
        // move from group 3 to group 5 stops tracking group 3. No group, a removed group, or a
        // group the store has not yet emitted all give a null GroupName.
        this._groupNameHelper = Observable.Switch(this.WhenAnyValue(x => x.ChannelGroupId)
            .Select(groupId =>
            {
                if (!groupId.HasValue) return Observable.Return<string?>(null);

                return channelGroupStore.Items
                    .Watch(groupId.Value)
                    .Select<Change<ChannelGroup,int>, string?>(change =>
                        change.Reason == ChangeReason.Remove ? null : change.Current.Name)
                    .StartWith((string?)null);
            }))
            .ToProperty(this, x => x.GroupName);
    }

    /// <summary>
    /// The c prefix keeps channel keys apart from group keys; channel 12 gives c12, so it never
    /// matches group 12's g12.
    /// </summary>
    public string RowKey => $"c{this.Id}";
    public bool IsGroup => false;
    /// <summary>
    /// As a list item, a channel is its own one-member group: its minimum equals its quality, it
    /// has no range, its count is 1 and it plays itself.
    /// </summary>
    public VideoQuality MinVideoQuality => this.VideoQuality;
    public bool HasQualityRange => false;
    public int ChannelCount => 1;
    public ChannelViewModel PlaybackChannel => this;
    public IReadOnlyCollection<ChannelViewModel> Channels => [this];

    public void ParseModel(Channel model)
    {
        // Each assignment raises a change notification, and the ChannelGroupId update points the
        // GroupName watch at the new group.
        this.Id = model.Id;
        this.PlaylistId = model.PlaylistId;
        this.Name = model.Name;
        this.Url = model.Url;
        this.LogoUrl = model.LogoUrl;
        this.VideoQuality = model.VideoQuality;
        this.Visibility = model.Visibility;
        this.ChannelGroupId = model.ChannelGroupId;
    }
}
