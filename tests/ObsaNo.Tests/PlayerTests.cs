/*
 * Drives the player through the app's services and a headless main window. A playlist is
 * downloaded from the local server process and one channel is played through
 * ChannelActionsViewModel. The test then waits for the player page, for playback at HD and for
 * that quality to be written back to the channel store. A key press pauses, and StopCommand clears
 * the source. A second test probes a declared master playlist, encoded segments and a missing
 * playlist, which throws HttpRequestException.
 */
using System.Reactive.Linq;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Microsoft.Extensions.DependencyInjection;
using ObsaNo.DTO.Enums;
using ObsaNo.DTO.Models.Entities;
using ObsaNo.Media.Streaming;
using ObsaNo.State.Interfaces;
using ObsaNo.UI.Interfaces.Common;
using ObsaNo.UI.ViewModels;
using ObsaNo.UI.ViewModels.Common;
using ObsaNo.UI.ViewModels.Entities;
using ObsaNo.UI.ViewModels.Navigation.Pages;
using ObsaNo.UI.ViewModels.Player;
using ObsaNo.UI.Views;

namespace ObsaNo.Tests;

public class PlayerTests
{
    [AvaloniaFact]
    public async Task PlayingAChannelShowsItAndSavesItsQuality()
    {
        using StubServer server = new();
        await using var services = await TestHost.StartAsync();
        MainWindowViewModel main = services.GetRequiredService<MainWindowViewModel>();
        MainWindow window = TestHost.ShowMainWindow(services);
        await PlaylistsTests.AddAndDownloadAsync(services, server.Url);
        IStore<Channel> channels = services.GetRequiredService<IStore<Channel>>();
        int id = channels.Items.Items.Single(c => c.Url == "101").Id;
        var cache = services.GetRequiredService<ISerializableViewModelCache<ChannelViewModel>>();
        // The view model cache fills after the store does, so the test polls instead of reading at
        // once; Until pumps UI jobs and gives false after 15 s.
        Assert.True(TestHost.Until(() => cache.Items.Lookup(id).HasValue));
        ChannelViewModel channel = cache.Items.Lookup(id).Value;

        ChannelActionsViewModel actions = services.GetRequiredService<ChannelActionsViewModel>();
        actions.SetTargets(() => [channel]);
        await actions.PlayCommand.Execute();

        MediaVideoPlayerViewModel player = services.GetRequiredService<MediaVideoPlayerViewModel>();
        Assert.True(TestHost.Until(() => main.SelectedNavigationItem is PlayerPageViewModel));
        Assert.True(TestHost.Until(() => player.IsPlaying && player.CurrentVideoQuality == VideoQuality.HD));
        // Quality found during playback must reach the stored channel row, not only the player
        // view model.
        Assert.True(TestHost.Until(() => channels.Items.Lookup(id).Value.VideoQuality == VideoQuality.HD));
        Assert.Equal("World News HD", player.PlayingTitle);

        // Space on the player page pauses through the window's key handling.
        window.KeyPress(Key.Space, RawInputModifiers.None, PhysicalKey.Space, " ");
        // Until also runs the dispatcher jobs that the key press queued, so the pause can land.
        Assert.True(TestHost.Until(() => !player.IsPlaying));

        await player.StopCommand.Execute();
        Assert.Null(player.Source);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ProbeReadsDeclaredAndEncodedHeights()
    {
        using StubServer server = new();

        // 103 is a master playlist declaring 854x480; 102 is a media playlist of 360-line H.264 segments.
        Assert.Equal(480, await StreamResolutionProbe.ProbeVideoHeightAsync(new Uri(server.Url, "/live/demo/demo/103.m3u8"), default));
        Assert.Equal(360, await StreamResolutionProbe.ProbeVideoHeightAsync(new Uri($"{server.Url}/live/demo/demo/102.m3u8"), default));
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            StreamResolutionProbe.ProbeVideoHeightAsync(new Uri(server.Url, "/live/demo/demo/999.m3u8"), default));
    }
}
