using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using ObsaNo.DTO.Models.Entities;
using ObsaNo.State.Interfaces;
using ObsaNo.UI.ViewModels.Entities;
using ObsaNo.UI.ViewModels.Navigation.Pages;
using ObsaNo.UI.Views;

namespace ObsaNo.Tests;

public class GroupsTests
{
    /// <summary>Waits for the dialog the command opened in the window, types into it and presses a button.</summary>
    internal static async Task AnswerAsync<T>(Window window, IObservable<T> command, FAContentDialogResult result, string? text = null)
    {
        Task running = command.ToTask();
        FAContentDialog? dialog = null;
        Assert.True(TestHost.Until(() => (dialog = window.GetVisualDescendants().OfType<FAContentDialog>().FirstOrDefault()) is not null));
        if (text is not null)
        {
            ((Panel)dialog!.Content!).Children.OfType<TextBox>().First().Text = text;
        }

        dialog!.Hide(result);
        Assert.True(TestHost.Until(() => running.IsCompleted));
        await running;
    }

    /// <summary>Puts the two channels whose names hold the given word into a new group through the dialog.</summary>
    private static async Task<ChannelGroupViewModel> GroupAsync(Window window, ChannelsPageViewModel page, string word, string groupName)
    {
        foreach (var item in page.FilteredItems.Where(i => i.Name.Contains(word)).ToList())
        {
            page.SelectedItems.Add(item);
        }

        await AnswerAsync(window, page.Actions.AddToGroupCommand.Execute(), FAContentDialogResult.Primary, groupName);
        Assert.True(TestHost.Until(() => page.FilteredItems.Count == 11));
        return page.FilteredItems.OfType<ChannelGroupViewModel>().Single();
    }

    [AvaloniaFact]
    public async Task ChannelsAreGroupedTheGroupRenamedAndDeletedThroughTheDialogs()
    {
        using StubServer server = new();
        await using var services = await TestHost.StartAsync();
        MainWindow window = TestHost.ShowMainWindow(services);
        ChannelsPageViewModel page = services.GetRequiredService<ChannelsPageViewModel>();
        await PlaylistsTests.AddAndDownloadAsync(services, server.Url);
        Assert.True(TestHost.Until(() => page.FilteredItems.Count == 12));
        IStore<ChannelGroup> groups = services.GetRequiredService<IStore<ChannelGroup>>();

        ChannelGroupViewModel group = await GroupAsync(window, page, "Kids", "Children");
        Assert.Equal(("Children", 2), (group.Name, group.ChannelCount));

        page.SelectedItems.Clear();
        page.SelectedItems.Add(group);
        await AnswerAsync(window, page.Actions.RenameGroupCommand.Execute(), FAContentDialogResult.Primary, "Family");
        Assert.Equal("Family", Assert.Single(groups.Items.Items).Name);

        await AnswerAsync(window, page.Actions.DeleteGroupCommand.Execute(), FAContentDialogResult.Primary);
        Assert.Empty(groups.Items.Items);
        Assert.True(TestHost.Until(() => page.FilteredItems.Count == 12));
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheGroupPanelShowsTheGroupsChannelAfterAnotherChannelWasShown()
    {
        using StubServer server = new();
        await using var services = await TestHost.StartAsync();
        MainWindow window = TestHost.ShowMainWindow(services);
        ChannelsPageViewModel page = services.GetRequiredService<ChannelsPageViewModel>();
        await PlaylistsTests.AddAndDownloadAsync(services, server.Url);
        Assert.True(TestHost.Until(() => page.FilteredItems.Count == 12));
        ChannelGroupViewModel group = await GroupAsync(window, page, "Sports", "Sports");

        page.SelectedItem = group;
        page.SelectedItem = page.FilteredItems.Single(i => i.Name == "Classic Movies");
        page.SelectedItem = group;

        Assert.Contains(page.LoadedGroupViewModel.SelectedChannel, group.Channels);
        Assert.Same(page.LoadedGroupViewModel.SelectedChannel, page.LoadedGroupViewModel.LoadedChannel.Channel);
        window.Close();
    }
}
