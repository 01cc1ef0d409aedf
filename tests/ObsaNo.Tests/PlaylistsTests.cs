/*
 * Exercises playlist management through the view models, against the local server process or, in
 * one test, an HttpListener that fails the channel list. AddAndDownloadAsync is shared with the
 * player tests: it adds an Xtreme playlist through the editor, saves, selects it, downloads its
 * channels and closes every dialog left open. The tests cover a second download adding no
 * duplicates, refused credentials or a failed list leaving DateChannelsLastUpdated null, a
 * download merging with local edits, and deleting a playlist with its channels.
 */
using System.Net;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using ObsaNo.DTO.Enums;
using ObsaNo.DTO.Models.Entities;
using ObsaNo.State.Interfaces;
using ObsaNo.UI.Interfaces.Common;
using ObsaNo.UI.ViewModels.Entities;
using ObsaNo.UI.ViewModels.Manager;
using ObsaNo.UI.ViewModels.Navigation.Pages;
using ObsaNo.UI.Views;

namespace ObsaNo.Tests;

public class PlaylistsTests
{
    /// <summary>Adds an Xtreme playlist through the editor, as the Add button does, and downloads its channels.</summary>
    internal static async Task<(ManagePlaylistsViewModel List, ManagePlaylistViewModel Editor)> AddAndDownloadAsync(
        IServiceProvider services, Uri source, string password = "demo")
    {
        // The page is resolved before the list and editor, and the instance is not kept.
        services.GetRequiredService<PlaylistsPageViewModel>();
        ManagePlaylistsViewModel list = services.GetRequiredService<ManagePlaylistsViewModel>();
        ManagePlaylistViewModel editor = services.GetRequiredService<ManagePlaylistViewModel>();
        await list.AddPlaylistCommand.Execute();
        editor.Name = "Demo";
        editor.SourceType = PlaylistSourceType.Xtreme;
        editor.Source = source.ToString();
        editor.Username = "demo";
        editor.Password = password;
        await editor.SaveCommand.Execute();
        // Saving reaches the list later, so the count is polled; it waits for exactly one, so this
        // helper only works once per container, on an empty list.
        Assert.True(TestHost.Until(() => list.Playlists.Count == 1));

        list.SelectedPlaylist = list.Playlists[0];
        await list.GetChannelsCommand.Execute();
        CloseDialogs();
        return (list, editor);
    }

    /// <summary>Closes the dialogs left open, as the progress dialog stays open until the user closes it.</summary>
    internal static void CloseDialogs()
    {
        foreach (Window window in TestHost.Desktop.Windows)
        {
            // ToList takes every dialog before any is hidden, so hiding cannot change the sequence
            // being walked.
            foreach (FAContentDialog dialog in window.GetVisualDescendants().OfType<FAContentDialog>().ToList())
            {
                dialog.Hide();
            }
        }

        // Hiding may finish on later UI jobs, so this polls until no open window holds an
        // FAContentDialog.
        Assert.True(TestHost.Until(() => TestHost.Desktop.Windows
            .All(window => !window.GetVisualDescendants().OfType<FAContentDialog>().Any())));
    }

    [AvaloniaFact]
    public async Task DownloadingTwiceAddsTheServersChannelsOnce()
    {
        using StubServer server = new();
        // The folder is kept so the restart below opens the same database file.
        string folder = Directory.CreateTempSubdirectory("obsano").FullName;
        await using var services = await TestHost.StartAsync(folder);
        IStore<Channel> channels = services.GetRequiredService<IStore<Channel>>();

        var (list, editor) = await AddAndDownloadAsync(services, server.Url);
        Assert.Equal(12, channels.Items.Count);
        Assert.Equal(12, editor.ChannelCount);

        // A second download of the same server must leave the count at 12, so channels are matched
        // to existing rows rather than added again.
        await list.GetChannelsCommand.Execute();
        Assert.Equal(12, channels.Items.Count);
        Assert.Equal(12, editor.ChannelCount);
        Assert.Contains(channels.Items.Items, c => c.Name == "World News HD" && c.Url == "101" && c.PlaylistId == list.Playlists[0].Id);
        // Set only by a download that succeeded; the failure tests expect it to stay null.
        Assert.NotNull(list.Playlists[0].DateChannelsLastUpdated);

        // Each channel is saved with its category's tag, which its view model lists on the next start.
        int id = channels.Items.Items.Single(c => c.Url == "101").Id;
        // A second container on the same folder while the first is still open.
        await using var restarted = await TestHost.StartAsync(folder);
        var cache = restarted.GetRequiredService<ISerializableViewModelCache<ChannelViewModel>>();
        // Tags reach the cache after the entry does, so the pattern waits for both the entry and
        // its one tag.
        Assert.True(TestHost.Until(() => cache.Items.Lookup(id) is { HasValue: true } found && found.Value.Tags.Count == 1));
        Assert.Equal("News", cache.Items.Lookup(id).Value.Tags[0].Name);
    }

    [AvaloniaFact]
    public async Task AChannelListTheServerFailsIsNotTakenAsAnEmptyOne()
    {
        // Answers the login and the categories from the stand-in server's files, and the channel list with 500.
        int port = TestHost.FreePort();
        using HttpListener listener = new();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Serves requests until the listener is disposed at the end of the test; the task is not
        // awaited.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                // A request with no action parameter is the login, get_live_categories gets the
                // categories file, and every other action, the channel list included, gets 500
                // with no body.
                string? file = context.Request.QueryString["action"] switch
                {
                    null => "MockAuthenticate.json",
                    "get_live_categories" => "MockGetLiveCategories.json",
                    _ => null
                };
                context.Response.StatusCode = file is null ? 500 : 200;
                if (file is not null)
                {
                    await context.Response.OutputStream.WriteAsync(
                        File.ReadAllBytes(Path.Combine(TestHost.RepositoryRoot, "stubs", "xtream", file)));
                }

                context.Response.Close();
            }
        });
        await using var services = await TestHost.StartAsync();

        await AddAndDownloadAsync(services, new Uri($"http://127.0.0.1:{port}"));

        // The failed list must leave the playlist marked as never updated, not as updated with
        // zero channels.
        Assert.Null(services.GetRequiredService<IStore<Playlist>>().Items.Items.Single().DateChannelsLastUpdated);
    }

    [AvaloniaFact]
    public async Task RefusedCredentialsDownloadNothing()
    {
        using StubServer server = new();
        await using var services = await TestHost.StartAsync();

        // The server refuses this password at login, so nothing is stored and the count stays 0.
        var (_, editor) = await AddAndDownloadAsync(services, server.Url, password: "wrong");

        Assert.Equal(0, services.GetRequiredService<IStore<Channel>>().Items.Count);
        Assert.Equal(0, editor.ChannelCount);
        Assert.Null(services.GetRequiredService<IStore<Playlist>>().Items.Items.Single().DateChannelsLastUpdated);
    }

    [AvaloniaFact]
    public async Task ADownloadAddsNewChannelsRenamesChangedOnesAndKeepsMissingOnes()
    {
        using StubServer server = new();
        await using var services = await TestHost.StartAsync();
        IStore<Channel> channels = services.GetRequiredService<IStore<Channel>>();
        var (list, editor) = await AddAndDownloadAsync(services, server.Url);
        // Single throws if a URL is on no row or on several, so each lookup also checks for
        // duplicates.
        int Id(string url) => channels.Items.Items.Single(c => c.Url == url).Id;

        // Three local edits before the download: a rename, a deletion and a channel the server
        // does not list.
        await channels.UpdateAsync(Id("102"), c => c.Name = "Old Name");
        await channels.DeleteAsync(Id("103"));
        await channels.CreateAsync(new Channel { Name = "Gone", Url = "999", PlaylistId = list.Playlists[0].Id });
        // Expected after the download: 102 gets the server's name back, 103 is created again, and
        // 999 stays. The store then holds the 12 server channels plus Gone, 13 in all, while the
        // editor counts the 12 from the server.
        await list.GetChannelsCommand.Execute();

        Assert.Equal("Local News", channels.Items.Lookup(Id("102")).Value.Name);
        // Id is looked up again after the download, so it finds the recreated row.
        Assert.Equal("Business News", channels.Items.Lookup(Id("103")).Value.Name);
        Assert.Equal("Gone", channels.Items.Lookup(Id("999")).Value.Name);
        Assert.Equal(13, channels.Items.Count);
        Assert.Equal(12, editor.ChannelCount);
    }

    [AvaloniaFact]
    public async Task EditingRenamesAndDeletingRemovesThePlaylistWithItsChannels()
    {
        using StubServer server = new();
        await using var services = await TestHost.StartAsync();
        MainWindow window = TestHost.ShowMainWindow(services);
        var (list, editor) = await AddAndDownloadAsync(services, server.Url);

        await list.EditPlaylistCommand.Execute();
        editor.Name = "Renamed";
        await editor.SaveCommand.Execute();
        Assert.True(TestHost.Until(() => list.Playlists[0].Name == "Renamed"));

        list.SelectedPlaylist = list.Playlists[0];
        // AnswerAsync presses the primary button on the confirmation dialog that the delete
        // command opens.
        await GroupsTests.AnswerAsync(window, list.DeletePlaylistCommand.Execute(), FAContentDialogResult.Primary);
        Assert.Empty(services.GetRequiredService<IStore<Playlist>>().Items.Items);
        // Deleting the playlist must also remove all of its channels from the store.
        Assert.Equal(0, services.GetRequiredService<IStore<Channel>>().Items.Count);
        window.Close();
    }
}
