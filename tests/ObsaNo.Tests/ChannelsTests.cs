using System.Reactive.Linq;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using ObsaNo.DTO.Enums;
using ObsaNo.UI.ViewModels.Entities;
using ObsaNo.UI.ViewModels.Navigation.Pages;

namespace ObsaNo.Tests;

public class ChannelsTests
{
    [AvaloniaFact]
    public async Task SearchKeepsTheBestMatchesAndHiddenChannelsLeaveTheList()
    {
        using StubServer server = new();
        await using var services = await TestHost.StartAsync();
        ChannelsPageViewModel page = services.GetRequiredService<ChannelsPageViewModel>();
        await PlaylistsTests.AddAndDownloadAsync(services, server);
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
}
