/*
 * Presents the channel list with search, visibility and list-type filtering, and opens the chosen
 * entry for editing. Channels from the cache become list items: ungrouped channels stand alone,
 * and grouped channels are folded into one group item per group id. A filter rebuilt from the app
 * settings and cache changes ranks each channel against the search tokens and keeps only the
 * best-ranked kind of match. Selecting an item loads it into the channel or group editor and
 * stores its channel id in the settings, which is later used to reselect it once.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using ObsaNo.DTO.Enums;
using ObsaNo.DTO.Models.Entities;
using ObsaNo.Services.Interfaces;
using ObsaNo.State.Interfaces;
using ObsaNo.UI.Interfaces.Common;
using ObsaNo.UI.Interfaces.Navigation;
using ObsaNo.UI.Interfaces.Services;
using ObsaNo.UI.Reactive;
using ObsaNo.UI.ViewModels.Channel;
using ObsaNo.UI.ViewModels.Common;
using ObsaNo.UI.ViewModels.Entities;
using DynamicData;
using DynamicData.Aggregation;
using DynamicData.Binding;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace ObsaNo.UI.ViewModels.Navigation.Pages;

// ReSharper disable once SuggestBaseTypeForParameterInConstructor
public partial class ChannelsPageViewModel : ViewModelBase, INavigationPage
{
    private readonly IStore<ChannelGroup> _channelGroupStore;

    [Reactive(SetModifier = AccessModifier.Private)]
    private bool _channelsExist;

    private readonly ISerializableViewModelCache<ChannelViewModel> _channelSerializableViewModelCache;

    [Reactive(SetModifier = AccessModifier.Private)]
    private ReadOnlyObservableCollection<IChannelListItem> _filteredItems;

    [ObservableAsProperty]
    public partial bool HasHiddenItems { get; }

    [ObservableAsProperty]
    public partial bool IsGroupSelected { get; }

    [Reactive]
    private LoadedChannelViewModel _loadedChannelViewModel;

    [Reactive]
    private IChannelListItem _selectedItem;

    [Reactive]
    private ObservableCollection<IChannelListItem> _selectedItems = new();

    private bool _selectionRestored;

    public ChannelsPageViewModel(IAppInitializationService appInitializationService, IAppSettings appSettings,
        IStore<ChannelGroup> channelGroupStore, ISerializableViewModelCache<ChannelViewModel> channelSerializableViewModelCache,
        LoadedChannelViewModel loadedChannelViewModel, LoadedGroupViewModel loadedGroupViewModel,
        ChannelActionsViewModel actions)
    {
        Actions = actions;
        // The lambda reads SelectedItems each time it runs, so the actions always work on the
        // selection at the moment they execute.
        Actions.SetTargets(() => SelectedItems.ToList());

        LoadedGroupViewModel = loadedGroupViewModel;
        _channelGroupStore = channelGroupStore;
        _channelSerializableViewModelCache = channelSerializableViewModelCache;
        LoadedChannelViewModel = loadedChannelViewModel;
        AppInitializationService = appInitializationService;
        AppSettings = appSettings;

        // ChannelsExist follows whether the cache holds any channel, whatever the filter shows.
        channelSerializableViewModelCache.Items.Connect().IsNotEmpty().DistinctUntilChanged().ObserveOn(UiScheduler.Instance)
            .Subscribe(exist => ChannelsExist = exist);

        // Subscribe to IChannelListItem things
        CreateListItems().Filter(CreateChannelFilter()).ObserveOn(UiScheduler.Instance)
            .Bind(out _filteredItems).Subscribe();

        // This reads FilteredItems, so it must come after the Bind above has assigned the field.
        // AutoRefresh re-checks when a shown item's Visibility changes, even if the list itself
        // does not change.
        _hasHiddenItemsHelper = FilteredItems
            .ToObservableChangeSet()
            .AutoRefresh(item => item.Visibility)
            .ToCollection()
            .Select(items => items.Any(item => item.Visibility == Visibility.Hidden))
            .DistinctUntilChanged()
            .ToProperty(this, x => x.HasHiddenItems);

        _isGroupSelectedHelper = this.WhenAnyValue(x => x.SelectedItem)
            .Select(item => item is ChannelGroupViewModel)
            .ToProperty(this, x => x.IsGroupSelected);

        // Only group and channel view models are loaded into an editor. Any other item type is
        // ignored, and a null selection leaves the editor as it was.
        this.WhenAnyValue(x => x.SelectedItem)
            .WhereNotNull()
            .Subscribe(item =>
            {
                switch (item)
                {
                    case ChannelGroupViewModel groupViewModel:
                        LoadedGroupViewModel.LoadGroup(groupViewModel);
                        break;
                    case ChannelViewModel channel:
                        LoadedChannelViewModel.LoadChannel(channel);
                        break;
                }
            });

        // Selected Channel -> Settings
        this.WhenAnyValue(x => x.SelectedItem)
            .Select(item => item?.PlaybackChannel)
            .WhereNotNull()
            .Subscribe(channel => AppSettings.ChannelsPage_SelectedChannelId = channel.Id);

        // Items List -> Selected Item (restore)
        Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                h => ((INotifyCollectionChanged)FilteredItems).CollectionChanged += h,
                h => ((INotifyCollectionChanged)FilteredItems).CollectionChanged -= h)
            .Select(_ => Unit.Default)
            .Merge(
                AppSettings.WhenAnyValue(x => x.ChannelsPage_SelectedChannelId)
                    .Select(_ => Unit.Default)
            )
            .Throttle(TimeSpan.FromMilliseconds(300))
            .ObserveOn(UiScheduler.Instance)
            .Subscribe(_ => RestoreSelectedChannel());
    }

    public ChannelActionsViewModel Actions { get; }
    public IAppInitializationService AppInitializationService { get; }
    public IAppSettings AppSettings { get; }
    public LoadedGroupViewModel LoadedGroupViewModel { get; }

    private void RestoreSelectedChannel()
    {
        // Restoring happens at most once, and only while nothing is selected and a channel id is
        // stored.
        if (_selectionRestored || SelectedItem != null || AppSettings.ChannelsPage_SelectedChannelId is not { } channelId)
            return;

        // The first shown item containing the stored channel is selected, so a channel inside a
        // group reselects its group item.
        var item = FilteredItems?.FirstOrDefault(i => i.Channels.Any(c => c.Id == channelId));
        if (item is null)
            return;

        _selectionRestored = true;
        SelectedItem = item;
    }

    private IObservable<IChangeSet<IChannelListItem, string>> CreateListItems()
    {
        // Both item streams come from one connection to the same cache, so a channel change
        // reaches each of them.
        var channelChanges = _channelSerializableViewModelCache.Items.Connect();

        // Not grouped channels
        var individualItems = channelChanges
            .Filter(channel => !channel.ChannelGroupId.HasValue)
            .Transform(IChannelListItem (channel) => channel)
            .ChangeKey(item => item.RowKey);

        // Grouped channels
        var groupedItems = channelChanges
            .GroupOnObservable(channel => channel.WhenAnyValue(x => x.ChannelGroupId).Select(groupId => groupId ?? 0))
            .Filter(group => group.Key != 0)
            .Transform(group => new ChannelGroupViewModel(group.Key, group.Cache, _channelGroupStore))
            .DisposeMany()
            .AutoRefreshOnObservable(group => group.MembersChanged)
            .Transform(IChannelListItem (group) => group)
            .ChangeKey(item => item.RowKey);

        // Or merges the two keyed streams into one list. Both use RowKey as the key.
        return individualItems.Or(groupedItems);
    }



    /// <summary>
    /// The order of the members matters: Max() in the filter picks the highest one, so Phrase
    /// outranks WholeWords, which outranks Partial.
    /// </summary>
    private enum SearchMatch
    {
        None,
        Partial,
        WholeWords,
        Phrase
    }

    /// <summary>
    /// These characters split names into words for both the phrase check and the whole-word check.
    /// </summary>
    private static readonly char[] NameWordSeparators =
        { ' ', '-', '_', '|', ':', '.', ',', '(', ')', '[', ']', '/' };

    private IObservable<Func<IChannelListItem, bool>> CreateChannelFilter()
    {
        // Re-evaluate when the cache mutates, even if no filter-relevant property of any
        // individual channel changed. Without this, the Filter never re-evaluates on add/remove
        // and the list stays stale until the user types into the search box. StartWith runs the
        // initial evaluation.
        var cacheChanged = _channelSerializableViewModelCache.Items.Connect()
            .Select(_ => Unit.Default)
            .StartWith(Unit.Default);

        // Any of the three settings or any cache change rebuilds the predicate. The 200 ms
        // throttle collapses fast typing into one rebuild.
        return this.WhenAnyValue(x => x.AppSettings.ChannelsPage_SearchText,
                x => x.AppSettings.ShowHiddenChannels,
                x => x.AppSettings.ChannelsPage_ListContent)
            .CombineLatest(cacheChanged, (args, _) => args)
            .Throttle(TimeSpan.FromMilliseconds(200))
            .Select(args =>
            {
                var (searchText, showHidden, listContent) = args;
                // Tokens come only from spaces, so "rock-music" stays one token even though '-'
                // splits name words.
                var tokens = searchText?.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                             ?? Array.Empty<string>();

                // No search - just filter by content and visibility
                if (tokens.Length == 0)
                    return (Func<IChannelListItem, bool>)(item => ContentFilter(item, listContent) &&
                                                                  item.Channels.Any(channel =>
                                                                      VisibilityFilter(channel, showHidden)));

                // Evaluate the search once per channel. Results are keyed by channel id so the
                // per-item predicate does dictionary lookups instead of re-running the same
                // string checks for every channel again, and so each match kind can be
                // counted per item.
                var matches = _channelSerializableViewModelCache.Items.Items
                .Where(channel =>
                {
                        // Only channels that are visible and fit the list type go into the
                        // snapshot, so a hidden or excluded channel cannot raise bestMatch.
                        var match = VisibilityFilter(channel, showHidden);
                        if (match)

                            match = listContent switch
                            {
                                ChannelListContent.ChannelsOnly => !channel.ChannelGroupId.HasValue,
                                ChannelListContent.GroupsOnly => channel.ChannelGroupId.HasValue,
                                _ => true
                            };
                        return match;
                    })
                    .ToDictionary(channel => channel.Id, channel => MatchSearch(channel, tokens));

                // Among the channels showing for this search, only keep the ones whose match
                // kind equals the most specific kind any of them has.
                var bestMatch = matches.Values.DefaultIfEmpty(SearchMatch.None).Max();
                // A channel missing from the snapshot, such as one added after it was taken, is
                // matched on the spot. A group stays if any one of its visible channels reaches
                // bestMatch.
                return item => bestMatch != SearchMatch.None &&
                               ContentFilter(item, listContent) &&
                               item.Channels.Any(channel =>
                                   VisibilityFilter(channel, showHidden) &&
                                   (matches.TryGetValue(channel.Id, out var match) ? match : MatchSearch(channel, tokens))
                                       >= bestMatch);
            });
    }

    /// <summary>
    /// Unlike the channel-level check in the snapshot, this tests the list item itself, so group
    /// items show only for Group or all content.
    /// </summary>
    private static bool ContentFilter(IChannelListItem item, ChannelListContent listContent)
    {
        return listContent switch
        {
            ChannelListContent.ChannelsOnly => !item.IsGroup,
            ChannelListContent.GroupsOnly => item.IsGroup,
            _ => true
        };
    }

    private static bool VisibilityFilter(ChannelViewModel channel, bool showHidden) => showHidden || channel.Visibility != Visibility.Hidden;

    /// <summary>
    /// The checks run from most to least specific, and the first one that succeeds decides the
    /// result.
    /// </summary>
    private static SearchMatch MatchSearch(ChannelViewModel channel, string[] tokens)
    {
        // Phrase: the whole search text appears as a run of consecutive words in the
        // channel name or the group name. Tokens that match the video quality may be
        // left out of that run.
        if (new[] { channel.Name, channel.GroupName }
            .Any(name => NameMatchesPhrase(name, tokens, channel.VideoQuality)))
            return SearchMatch.Phrase;

        // Whole words: every token is a whole word in any of the names, in any
        // order.
        if (SearchFilter(channel, tokens, wholeWordsOnly: true))
            return SearchMatch.WholeWords;

        // Partial match: so "rock music" does still match "Rocket Music" in
        // addition to "Rock Music" etc.
        return SearchFilter(channel, tokens, wholeWordsOnly: false)
            ? SearchMatch.Partial
            : SearchMatch.None;
    }

    /// <summary>
    /// A null name never matches.
    /// </summary>
    private static bool NameMatchesPhrase(string name, string[] tokens,
        VideoQuality quality)
    {
        if (name is null)
            return false;

        var nameWords = name.Split(NameWordSeparators,
            StringSplitOptions.RemoveEmptyEntries);

        // Tokens not contributed by the quality facet must be consecutive name
        // words. Tokens the quality contributes may be left out of the run.
        var phrase = tokens.Where(token => !QualityMatchesSearch(quality, token) ||
                                           nameWords.Contains(token, StringComparer.OrdinalIgnoreCase))
            .ToArray();
        // If every token is a quality term, the phrase is empty and this reports no match. A
        // search such as "HD" can then still be a WholeWords match through the quality.
        if (phrase.Length == 0)
            return false;

        // A window of phrase length slides over the name words. A phrase longer than the name
        // never enters the loop.
        for (var start = 0; start + phrase.Length <= nameWords.Length; start++)
        {
            var allMatch = phrase.Select((token, i) =>
                    nameWords[start + i].Equals(token, StringComparison.OrdinalIgnoreCase))
                .All(equal => equal);
            if (allMatch)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Every token must be found somewhere, but each one may be found in a different place and in
    /// any order.
    /// </summary>
    private static bool SearchFilter(ChannelViewModel channel, string[] tokens, bool wholeWordsOnly) =>
        tokens.All(token =>
            NameMatchesSearch(channel.Name, token, wholeWordsOnly) ||
            NameMatchesSearch(channel.GroupName, token, wholeWordsOnly) ||
            QualityMatchesSearch(channel.VideoQuality, token));

    private static bool NameMatchesSearch(string name, string token, bool wholeWordsOnly)
    {
        if (name is null)
            return false;

        // The partial check is a substring test, so "rock" is found in "Rocket". The whole-word
        // check needs an exact, case-insensitive word.
        return !wholeWordsOnly
            ? name.Contains(token, StringComparison.OrdinalIgnoreCase)
            : name.Split(NameWordSeparators,
                    StringSplitOptions.RemoveEmptyEntries)
                .Any(word => word.Equals(token, StringComparison.OrdinalIgnoreCase));
    }

    private static bool QualityMatchesSearch(VideoQuality quality, string searchText)
    {
        // Trimming and upper-casing make "1080p" match as "1080P".
        var needle = searchText.Trim().ToUpperInvariant();
        return needle switch
        {
            "HD" => quality is VideoQuality.HD or VideoQuality.FHD,
            "4K" => quality == VideoQuality.UHD,
            "8K" => quality == VideoQuality.FUHD,
            _ => quality switch
            {
                VideoQuality.DVD => needle is "144P" or "144",
                VideoQuality.Cable => needle is "240P" or "240",
                VideoQuality.LQ => needle is "360P" or "360",
                VideoQuality.SD => needle is "480P" or "480",
                VideoQuality.HD => needle is "720P" or "720",
                VideoQuality.FHD => needle is "1080P" or "1080",
                VideoQuality.QHD => needle is "1440P" or "1440",
                VideoQuality.UHD => needle is "2160P" or "2160",
                VideoQuality.FUHD => needle is "4320P" or "4320",
                _ => false
            }
        };
    }

    [ReactiveCommand]
    private void ToggleHiddenChannels()
    {
        // The filter watches this setting, so flipping it rebuilds the list.
        AppSettings.ShowHiddenChannels = !AppSettings.ShowHiddenChannels;
    }

    /// <summary>
    /// Icon, Title and IsSelected are the members this page supplies for INavigationPage.
    /// </summary>
    public FASymbol Icon => FASymbol.Library;
    public string Title { get; } = "Channels";
    public bool IsSelected { get; set; }
}
