/*
 * Shows one channel group and passes the selected channel on to the nested channel view. LoadGroup
 * sets the group, selects its playback channel and loads the selected channel into LoadedChannel,
 * which the channels page shares. Later selections in the group are loaded by the subscription
 * below. When the actions report deleted groups, both the group and the selection are cleared.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ObsaNo.UI.Interfaces.Common;
using ObsaNo.UI.ViewModels.Common;
using ObsaNo.UI.ViewModels.Entities;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace ObsaNo.UI.ViewModels.Channel;

public partial class LoadedGroupViewModel : ViewModelBase
{
    [Reactive(SetModifier = AccessModifier.Private)]
    private ChannelGroupViewModel _group = null!;

    [Reactive]
    private ChannelViewModel _selectedChannel = null!;


    public LoadedGroupViewModel(
        LoadedChannelViewModel loadedChannel,
        ChannelActionsViewModel actions)
    {
        LoadedChannel = loadedChannel;
        Actions = actions;
        Actions.SetTargets(() =>
            Group is null
                ? []
                : [Group]
        );
        
        // WhereNotNull stops a cleared selection from reaching LoadChannel, so the channel view
        // keeps its last channel.
        this.WhenAnyValue(x => x.SelectedChannel)
            .WhereNotNull()
            .Subscribe(channel => LoadedChannel.LoadChannel(channel));

        // Clears the group, and with it the action targets, after a delete.
        Actions.GroupsDeleted.Subscribe(_ =>
        {
            Group = null;
            SelectedChannel = null;
        });
    }

    /// <summary>Gets the channel command set.</summary>
    public ChannelActionsViewModel Actions { get; }

    public LoadedChannelViewModel LoadedChannel { get; }

    public void LoadGroup(ChannelGroupViewModel group)
    {
        Group = group;

        // The setter raises nothing when the group's channel is already selected, while the shared
        // LoadedChannel may show another channel since, so the channel is loaded here as well.
        SelectedChannel = group.PlaybackChannel;
        LoadedChannel.LoadChannel(SelectedChannel);
    }
}
