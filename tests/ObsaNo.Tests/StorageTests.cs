/*
 * Checks the store layer against the database file. A playlist kept and another deleted in one
 * container must leave only the kept one after a restart on the same folder, with DateAdded filled
 * in. A second test updates rows right after creating them, one at a time and by BulkCreateAsync,
 * and reads the changes back through the store's lookup.
 */
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using ObsaNo.DTO.Enums;
using ObsaNo.DTO.Models.Entities;
using ObsaNo.State.Interfaces;

namespace ObsaNo.Tests;

public class StorageTests
{
    [AvaloniaFact]
    public async Task PlaylistsAreKeptInTheDatabaseFileAcrossARestart()
    {
        string folder = Directory.CreateTempSubdirectory("obsano").FullName;
        await using (var services = await TestHost.StartAsync(folder))
        {
            IStore<Playlist> store = services.GetRequiredService<IStore<Playlist>>();
            Playlist kept = new() { Name = "Kept", SourceType = PlaylistSourceType.Xtreme, Source = "http://localhost", Username = "u", Password = "p" };
            Playlist dropped = new() { Name = "Dropped", SourceType = PlaylistSourceType.M3u, Source = "http://localhost", Username = "", Password = "" };
            await store.CreateAsync(kept);
            await store.CreateAsync(dropped);
            // Created and deleted in the same run, so the restart must not show it.
            await store.DeleteAsync(dropped.Id);
        }

        await using (var services = await TestHost.StartAsync(folder))
        {
            Playlist playlist = Assert.Single(services.GetRequiredService<IStore<Playlist>>().Items.Items);
            Assert.Equal(("Kept", PlaylistSourceType.Xtreme), (playlist.Name, playlist.SourceType));
            // DateAdded is never set here, so it must be filled in on saving; within the last day
            // rules out the default DateTime.
            Assert.True(playlist.DateAdded > DateTime.UtcNow.AddDays(-1));
        }
    }

    [AvaloniaFact]
    public async Task RowsCreatedInThisRunCanBeUpdatedAtOnce()
    {
        await using var services = await TestHost.StartAsync();
        IStore<ChannelGroup> groups = services.GetRequiredService<IStore<ChannelGroup>>();
        IStore<Channel> channels = services.GetRequiredService<IStore<Channel>>();

        ChannelGroup group = new() { Name = "News" };
        await groups.CreateAsync(group);
        await groups.UpdateAsync(group.Id, g => g.Name = "World News");
        await channels.BulkCreateAsync([new Channel { Name = "One", Url = "1" }, new Channel { Name = "Two", Url = "2" }]);
        // Bulk-created rows are found by name, since their Ids are only known after creation.
        int id = channels.Items.Items.Single(c => c.Name == "Two").Id;
        await channels.UpdateAsync(id, c => c.VideoQuality = VideoQuality.FHD);

        Assert.Equal("World News", groups.Items.Lookup(group.Id).Value.Name);
        Assert.Equal(VideoQuality.FHD, channels.Items.Lookup(id).Value.VideoQuality);
    }
}
