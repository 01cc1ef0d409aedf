/*
 * Holds the channel currently shown and points the injected action set at it. The targets are
 * given as a delegate, so each action reads whatever channel LoadChannel last set.
 */
using ObsaNo.UI.Interfaces.Common;
using ObsaNo.UI.ViewModels.Common;
using ObsaNo.UI.ViewModels.Entities;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace ObsaNo.UI.ViewModels.Channel;

public partial class LoadedChannelViewModel : ViewModelBase
{
    [Reactive(SetModifier = AccessModifier.Private)]
    private ChannelViewModel _channel = null!;

    public LoadedChannelViewModel(ChannelActionsViewModel actions)
    {
        Actions = actions;
        // Yields an empty target list until a channel is loaded.
        Actions.SetTargets(() =>
            Channel is null
                ? []
                : [Channel]
        );
    }

    /// <summary>Gets the channel command set.</summary>
    public ChannelActionsViewModel Actions { get; }

    /// <summary>
    /// Replaces the shown channel, and later actions target the new one.
    /// </summary>
    public void LoadChannel(ChannelViewModel channel)
    {
        Channel = channel;
    }
}
