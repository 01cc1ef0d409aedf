/*
 * Drives a context menu over channel-list items. A host-supplied delegate yields the current
 * selection, and Refresh turns its size and item kinds into flags the view binds to. Every command
 * calls the delegate again when it runs, so it acts on the selection at that moment, not at the
 * last Refresh. Channel commands gather distinct ids from each item's Channels and write them
 * through the channel store in batches of 500. Group commands first ask through the dialog
 * service, then update or delete through the group store, and a finished deletion is announced on
 * GroupsDeleted.
 */
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Diagnostics.CodeAnalysis;
using ObsaNo.DTO.Enums;
using ObsaNo.DTO.Models.Entities;
using ObsaNo.Media;
using ObsaNo.Services.Interfaces;
using ObsaNo.State.Interfaces;
using ObsaNo.UI.Interfaces.Common;
using ObsaNo.UI.Interfaces.Navigation;
using ObsaNo.UI.Interfaces.Services;
using ObsaNo.UI.ViewModels.Navigation.Pages;
using ObsaNo.UI.ViewModels.Entities;
using Microsoft.EntityFrameworkCore.Query;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace ObsaNo.UI.ViewModels.Common;
using Channel = ObsaNo.DTO.Models.Entities.Channel;

/// <summary>
/// The channel action menu. The host supplies a delegate to get the menu's targets.
/// </summary>
public partial class ChannelActionsViewModel : ViewModelBase
{
    private readonly IStore<ChannelGroup> _channelGroupStore;
    private readonly IStore<Channel> _channelStore;
    private readonly IChannelUrlBuilder _channelUrlBuilder;
    private readonly IClipboardService _clipboardService;
    private readonly IDialogService _dialogService;
    private readonly INavigationService _navigationService;
    private readonly IPlayerService _playerService;
    private readonly IQualityDetectionService _qualityDetectionService;
    /// <summary>
    /// Emits only at the very end of DeleteGroupAsync, so a cancelled or failed deletion emits
    /// nothing.
    /// </summary>
    private readonly Subject<Unit> _groupsDeleted = new();
    /// <summary>
    /// Starts as an empty list, so Refresh hides everything and each command returns or writes
    /// nothing until SetTargets supplies a real delegate.
    /// </summary>
    private Func<IReadOnlyList<IChannelListItem>> _getTargets = () => [];

    [Reactive(SetModifier = AccessModifier.Private)]
    private bool _hasTargets;

    [Reactive(SetModifier = AccessModifier.Private)]
    private bool _isSingle;

    [Reactive(SetModifier = AccessModifier.Private)]
    private bool _isMultiple;

    [Reactive(SetModifier = AccessModifier.Private)]
    private bool _showPlay;

    [Reactive(SetModifier = AccessModifier.Private)]
    private bool _showHide;

    [Reactive(SetModifier = AccessModifier.Private)]
    private bool _showUnhide;

    [Reactive(SetModifier = AccessModifier.Private)]
    private bool _showGroupMenu;

    [Reactive(SetModifier = AccessModifier.Private)]
    private bool _showAddToGroup;

    [Reactive(SetModifier = AccessModifier.Private)]
    private bool _showRemoveFromGroup;

    [Reactive(SetModifier = AccessModifier.Private)]
    private bool _showRenameGroup;

    [Reactive(SetModifier = AccessModifier.Private)]
    private bool _showCopyUrl;

    [Reactive(SetModifier = AccessModifier.Private)]
    private bool _showDeleteGroup;

    [Reactive(SetModifier = AccessModifier.Private)]
    private string _deleteGroupText = "Delete Group";

#pragma warning disable RMG043
#pragma warning disable RMG012

    public ChannelActionsViewModel(IDialogService dialogService,
        INavigationService navigationService,
        IPlayerService playerService,
        IChannelUrlBuilder channelUrlBuilder,
        IClipboardService clipboardService,
        IQualityDetectionService qualityDetectionService,
        IStore<Channel> channelStore,
        IStore<ChannelGroup> channelGroupStore)
    {
        _dialogService = dialogService;
        _navigationService = navigationService;
        _playerService = playerService;
        _channelUrlBuilder = channelUrlBuilder;
        _clipboardService = clipboardService;
        _qualityDetectionService = qualityDetectionService;
        _channelStore = channelStore;
        _channelGroupStore = channelGroupStore;
    }

    /// <summary>
    /// Emits after a group deletion.
    /// </summary>
    public IObservable<Unit> GroupsDeleted => _groupsDeleted;

    /// <summary>
    /// Sets the menu's targets and refreshes it.
    /// </summary>
    public void SetTargets(Func<IReadOnlyList<IChannelListItem>> getTargets)
    {
        // The delegate is stored rather than called once; flags are recomputed only here and when
        // the host calls Refresh.
        _getTargets = getTargets;
        Refresh();
    }

    /// <summary>
    /// Recomputes the menu's visibility from the current targets.
    /// </summary>
    public void Refresh()
    {
        IReadOnlyList<IChannelListItem> targets = _getTargets();
        HasTargets = targets.Count > 0;
        IsSingle = targets.Count == 1;
        IsMultiple = targets.Count > 1;
        // targets[0] is read only after IsSingle is true, which short-circuiting guarantees, so an
        // empty list never gets indexed.
        ShowPlay = IsSingle && targets[0].PlaybackChannel is not null;
        // Hide and Unhide are exclusive for one target, and a multiple selection shows neither.
        ShowHide = IsSingle && targets[0].Visibility != Visibility.Hidden;
        ShowUnhide = IsSingle && targets[0].Visibility == Visibility.Hidden;
        // True if any item is not a group, so a mix of groups and channels still offers Add to
        // Group.
        ShowAddToGroup = targets.Any(item => !item.IsGroup);
        ShowRemoveFromGroup = ChannelsInGroups(targets).Any();
        ShowGroupMenu = ShowAddToGroup || ShowRemoveFromGroup;
        ShowRenameGroup = IsSingle && targets[0].IsGroup;
        ShowCopyUrl = IsSingle && !targets[0].IsGroup;
        int groupCount = Groups(targets).Count();
        // Delete appears only when every target is a group: two groups plus one channel gives
        // groupCount 2 against Count 3, so it stays hidden.
        ShowDeleteGroup = groupCount > 0 && groupCount == targets.Count;
        // Three groups read "Delete 3 Groups"; one group reads "Delete Group".
        DeleteGroupText = groupCount > 1 ? $"Delete {groupCount} Groups" : "Delete Group";
    }

    private static IEnumerable<ChannelGroupViewModel> Groups(IEnumerable<IChannelListItem> targets) =>
        targets.OfType<ChannelGroupViewModel>();

    /// <summary>
    /// Counts only ChannelViewModel items that already carry a group id; group items themselves
    /// never count here.
    /// </summary>
    private static IEnumerable<ChannelViewModel> ChannelsInGroups(IEnumerable<IChannelListItem> targets) =>
        targets.OfType<ChannelViewModel>().Where(channel => channel.ChannelGroupId.HasValue);

    /// <summary>
    /// Distinct means an id reached through two selected items is written once.
    /// </summary>
    private static List<int> ChannelIds(IEnumerable<IChannelListItem> targets) =>
        targets.SelectMany(item => item.Channels)
            .Select(channel => channel.Id)
            .Distinct()
            .ToList();

    private async Task UpdateChannelsAsync(IReadOnlyCollection<int> channelIds,
        Action<UpdateSettersBuilder<Channel>> update)
    {
        // 1,234 ids become three awaited calls of 500, 500 and 234; an exception stops the loop
        // after the earlier calls were already made.
        foreach (int[] chunk in channelIds.Chunk(500))
        {
            await _channelStore.BulkUpdateAsync(chunk, update);
        }
    }

    [ReactiveCommand]
    private void Play()
    {
        // Needs exactly one target whose PlaybackChannel has a positive Id; anything else does
        // nothing.
        if (_getTargets() is not [var item] || item?.PlaybackChannel is not { Id: > 0 } model)
        {
            return;
        }

        // The channel is switched before navigating, so the player page opens on the new channel.
        _playerService.ChangeChannel(model.Id);
        _navigationService.NavigateTo<PlayerPageViewModel>();
    }

    [ReactiveCommand]
    private async Task SetVisibilityAsync(Visibility visibility)
    {
        // Applies to every channel of every target, even though the menu offers Hide and Unhide
        // only for a single item.
        await UpdateChannelsAsync(ChannelIds(_getTargets()), channel => channel
            .SetProperty(x => x.Visibility, visibility));
    }

    [ReactiveCommand]
    private async Task AddToGroupAsync()
    {
        IReadOnlyList<IChannelListItem> targets = _getTargets();
        List<int> channelIds = ChannelIds(targets);
        if (channelIds.Count == 0)
        {
            return;
        }

        // One snapshot feeds both the names shown and the case-insensitive match below, so typing
        // "news" joins an existing "News" instead of creating a group.
        List<ChannelGroup> groups = [.. _channelGroupStore.Items.Items];
        // The first target's name is passed as the suggested group name.
        string? groupName = await _dialogService.ShowGroupPickerDialogAsync(
            channelIds.Count == 1 ? "Add Channel to Group" : $"Add {channelIds.Count} Channels to Group",
            groups.Select(e => e.Name).ToList(),
            targets[0].Name);
        if (groupName is null)
        {
            return;
        }

        // An unmatched name is created here.
        ChannelGroup? group = groups.FirstOrDefault(g => g.Name.Equals(groupName, StringComparison.OrdinalIgnoreCase));
        if (group is null)
        {
            group = new ChannelGroup { Name = groupName };
            await _channelGroupStore.CreateAsync(group);
        }

        int? groupId = group.Id;
        await UpdateChannelsAsync(channelIds, channel => channel.SetProperty(x => x.ChannelGroupId, groupId));
    }

    [ReactiveCommand]
    private async Task RemoveFromGroupAsync()
    {
        // Selected groups and ungrouped channels are ignored; an empty list makes no store calls.
        List<int> channelIds = [.. ChannelsInGroups(_getTargets()).Select(channel => channel.Id)];
        await UpdateChannelsAsync(channelIds,
            channel => channel.SetProperty(x => x.ChannelGroupId, (int?)null));
    }

    [ReactiveCommand]
    private void DetectQuality() => _qualityDetectionService.Enqueue(ChannelIds(_getTargets()));

    [ReactiveCommand]
    private async Task RenameGroupAsync()
    {
        // Runs only for a selection of exactly one group item.
        if (_getTargets() is not [ChannelGroupViewModel group])
        {
            return;
        }

        (bool isOk, string? name) = await _dialogService.ShowTextPromptDialogAsync("Rename Group",
            group.Name);
        string? trimmedName = name?.Trim();
        // Cancel, a blank entry, or a name equal after trimming does nothing; "  News " for "News"
        // is skipped, while "news" still renames because this check is case-sensitive.
        if (isOk && !string.IsNullOrEmpty(trimmedName) && trimmedName != group.Name)
        {
            await _channelGroupStore.UpdateAsync(group.Id, model => model.Name = trimmedName);
        }
    }

    [ReactiveCommand]
    private async Task CopyUrlAsync()
    {
        if (_getTargets() is not [ChannelViewModel channel])
        {
            return;
        }

        // A null URL or an empty string leaves the clipboard untouched.
        string? url = _channelUrlBuilder.BuildChannelUrl(channel.Id)?.ToString();
        if (!string.IsNullOrEmpty(url))
        {
            await _clipboardService.SetTextAsync(url);
        }
    }

    [ReactiveCommand]
    private async Task DeleteGroupAsync()
    {
        // Acts on the group items in the selection even if channels are selected too.
        List<ChannelGroupViewModel> groups = [.. Groups(_getTargets())];
        if (groups.Count == 0)
        {
            return;
        }

        // Groups holding 3 and 4 channels produce "7 channel(s)" in the message.
        int channelCount = groups.Sum(group => group.ChannelCount);
        string message = groups.Count == 1
            ? $"\"{groups[0].Name}\" will be removed; its {channelCount} channel(s) stay, ungrouped."
            : $"{groups.Count} groups will be removed; their {channelCount} channel(s) stay, ungrouped.";
        if (!await _dialogService.ShowDeleteConfirmationDialogAsync(groups.Count == 1 ? "Group" : "Groups", message))
        {
            return;
        }

        // Channels lose their group id before any group is deleted, so no channel still points at
        // a group that has been removed.
        await UpdateChannelsAsync(ChannelIds(groups),
            channel => channel.SetProperty(x => x.ChannelGroupId, (int?)null));
        foreach (ChannelGroupViewModel group in groups)
        {
            // Groups are deleted one at a time, so a failure partway leaves the earlier groups
            // deleted and the later ones in place.
            await _channelGroupStore.DeleteAsync(group.Id);
        }

        _groupsDeleted.OnNext(Unit.Default);
    }
}
