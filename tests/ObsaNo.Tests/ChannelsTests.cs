using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using ObsaNo.DTO.Enums;
using ObsaNo.DTO.Models.Entities;
using ObsaNo.State.Interfaces;
using ObsaNo.UI.Interfaces.Services;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ObsaNo.UI.ViewModels;
using ObsaNo.UI.ViewModels.Entities;
using ObsaNo.UI.Views;
using ObsaNo.UI.Views.UserControls;
using ObsaNo.UI.ViewModels.Navigation.Pages;

namespace ObsaNo.Tests;

public class ChannelsTests
{
    /// <summary>Waits until the window shows the channels page's grid over all 12 downloaded channels.</summary>
    private static ChannelsGrid ShownGrid(MainWindow window, ChannelsPageViewModel page)
    {
        ChannelsGrid? grid = null;
        Assert.True(TestHost.Until(() => (grid = window.GetVisualDescendants().OfType<ChannelsGrid>().FirstOrDefault()) is { ItemsSource: not null }
                                         && page.FilteredItems.Count == 12));
        return grid!;
    }

    [AvaloniaFact]
    public async Task SearchKeepsTheBestMatchesAndHiddenChannelsLeaveTheList()
    {
        using StubServer server = new();
        await using var services = await TestHost.StartAsync();
        ChannelsPageViewModel page = services.GetRequiredService<ChannelsPageViewModel>();
        await PlaylistsTests.AddAndDownloadAsync(services, server.Url);
        Assert.True(TestHost.Until(() => page.FilteredItems.Count == 12));

        // "news" is a whole name word of three channels; "Weather Now" only shares letters.
        page.AppSettings.ChannelsPage_SearchText = "news";
        Assert.True(TestHost.Until(() => page.FilteredItems.Count == 3));
        Assert.All(page.FilteredItems, item => Assert.Contains("News", item.Name));

        // Hiding through the actions drops the channel from the list until hidden ones are shown.
        ChannelViewModel local = page.FilteredItems.OfType<ChannelViewModel>().Single(c => c.Name == "Local News");
        page.SelectedItems.Add(local);
        page.Actions.Refresh();
        Assert.True(page.Actions.ShowHide);
        await page.Actions.SetVisibilityCommand.Execute(Visibility.Hidden);
        Assert.True(TestHost.Until(() => page.FilteredItems.Count == 2));

        await page.ToggleHiddenChannelsCommand.Execute();
        Assert.True(TestHost.Until(() => page.FilteredItems.Count == 3 && page.HasHiddenItems));
    }

    [AvaloniaFact]
    public async Task DetectingQualityStoresTheProbedQualityAndReportsIt()
    {
        using StubServer server = new();
        await using var services = await TestHost.StartAsync();
        await PlaylistsTests.AddAndDownloadAsync(services, server.Url);
        IStore<Channel> channels = services.GetRequiredService<IStore<Channel>>();
        int Id(string url) => channels.Items.Items.Single(c => c.Url == url).Id;

        // 101 is served as 720-line segments, 103 as a master playlist declaring 480 lines.
        services.GetRequiredService<IQualityDetectionService>().Enqueue([Id("101"), Id("103"), Id("101")]);

        var notifications = services.GetRequiredService<INotificationService>().Notifications;
        Assert.True(TestHost.Until(() => notifications.Any(n => n.IsCompleted)));
        Assert.Equal("Quality checked: 2 updated", notifications.Single().Text);
        Assert.Equal(VideoQuality.HD, channels.Items.Lookup(Id("101")).Value.VideoQuality);
        Assert.Equal(VideoQuality.SD, channels.Items.Lookup(Id("103")).Value.VideoQuality);
    }

    [AvaloniaFact]
    public async Task RowsSelectedInTheGridBecomeTheActionsTargets()
    {
        using StubServer server = new();
        await using var services = await TestHost.StartAsync();
        MainWindowViewModel main = services.GetRequiredService<MainWindowViewModel>();
        MainWindow window = TestHost.ShowMainWindow(services);
        await PlaylistsTests.AddAndDownloadAsync(services, server.Url);
        ChannelsPageViewModel page = services.GetRequiredService<ChannelsPageViewModel>();
        main.SelectedNavigationItem = page;

        ChannelsGrid grid = ShownGrid(window, page);
        grid.SelectedItems.Add(page.FilteredItems[0]);
        grid.SelectedItems.Add(page.FilteredItems[1]);

        Assert.Equal(2, page.SelectedItems.Count);
        page.Actions.Refresh();
        Assert.True(page.Actions.IsMultiple);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheChosenRowStaysSelectedAfterAnotherPageIsVisited()
    {
        using StubServer server = new();
        await using var services = await TestHost.StartAsync();
        MainWindowViewModel main = services.GetRequiredService<MainWindowViewModel>();
        MainWindow window = TestHost.ShowMainWindow(services);
        await PlaylistsTests.AddAndDownloadAsync(services, server.Url);
        ChannelsPageViewModel page = services.GetRequiredService<ChannelsPageViewModel>();
        main.SelectedNavigationItem = page;
        page.AppSettings.ChannelsPage_SortProperty = "VideoQuality";

        ChannelsGrid grid = ShownGrid(window, page);
        var chosen = page.FilteredItems.Single(i => i.Name == "Sports Two");
        grid.SelectedItem = chosen;
        Assert.True(TestHost.Until(() => page.AppSettings.ChannelsPage_SelectedChannelId == chosen.PlaybackChannel.Id));

        // The page's view leaves the window and comes back.
        main.SelectedNavigationItem = services.GetRequiredService<PlaylistsPageViewModel>();
        Assert.True(TestHost.Until(() => TopLevel.GetTopLevel(grid) is null));
        main.SelectedNavigationItem = page;
        Assert.True(TestHost.Until(() => TopLevel.GetTopLevel(grid) is not null));
        Dispatcher.UIThread.RunJobs();

        Assert.Same(chosen, page.SelectedItem);
        Assert.Same(chosen, grid.SelectedItem);
        Assert.Equal(chosen.PlaybackChannel.Id, page.AppSettings.ChannelsPage_SelectedChannelId);
        window.Close();
    }
}
