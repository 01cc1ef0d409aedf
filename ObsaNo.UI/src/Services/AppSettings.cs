/*
 * Keeps the user's preferences as reactive properties and stores them as JSON in settings.json
 * inside a ObsaNo folder under the user's application-data directory. InitializeAsync loads the
 * file first, then starts watching for property changes. Because of that order, values applied
 * while loading do not cause a save. Each burst of changes is written once, as a full snapshot,
 * after the changes settle.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ObsaNo.Common.Interfaces;
using ObsaNo.DTO.Enums;
using ObsaNo.DTO.Models;
using ObsaNo.UI.Interfaces.Services;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace ObsaNo.UI.Services;

public partial class AppSettings : ReactiveObject, IAppSettings
{
    [Reactive]
    private bool _showHiddenChannels;
    [Reactive]
    private string _accentColor = null!;
    [Reactive]
    private string _channelsPage_SearchText = null!;
    [Reactive]
    private string _channelsPage_SortProperty = null!;
    [Reactive]
    private bool _channelsPage_SortDescending;
    [Reactive]
    private int? _channelsPage_SelectedChannelId;
    [Reactive]
    private ChannelListContent _channelsPage_ListContent;

    /// <summary>
    /// Created when the instance is created, so Exists reflects the file as it was then.
    /// </summary>
    private readonly FileInfo _settingsFile = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObsaNo", "settings.json"));

    public Task InitializeAsync(CancellationToken cancellationToken)
    {
        Load();

        // Throttle waits until 250 ms pass without a change, so typing a search text writes the
        // file once after the last keystroke.
        this.WhenAnyPropertyChanged()
            .Throttle(TimeSpan.FromMilliseconds(250))
            .Subscribe(_ =>
            {
                // A locked file or a folder that can't be written skips this write; the next
                // change writes the whole snapshot again.
                try
                {
                    Save();
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            });

        return Task.CompletedTask;
    }

    private void Save()
    {
        // Creates the folder on first save.
        _settingsFile.Directory?.Create();

        // Builds a snapshot from the current property values, passed in the record's positional
        // order.
        var settings = new Settings(
            ShowHiddenChannels,
            AccentColor,
            ChannelsPage_SearchText,
            ChannelsPage_SortProperty,
            ChannelsPage_SortDescending,
            ChannelsPage_SelectedChannelId,
            ChannelsPage_ListContent
        );

        // Overwrites the whole file each time.
        File.WriteAllText(_settingsFile.FullName, JsonSerializer.Serialize(settings));
    }

    private void Load()
    {
        // With no file, every property keeps its default value.
        if (_settingsFile.Exists is false)
        {
            return;
        }
        
        try
        {
            var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(_settingsFile.FullName));

            // A file holding just null deserializes to null and leaves the defaults in place.
            if (settings is not null)
            {
                ShowHiddenChannels = settings.ShowHiddenChannels;
                AccentColor = settings.AccentColor;
                ChannelsPage_SearchText = settings.ChannelsPage_SearchText;
                ChannelsPage_SortProperty = settings.ChannelsPage_SortProperty;
                ChannelsPage_SortDescending = settings.ChannelsPage_SortDescending;
                ChannelsPage_SelectedChannelId = settings.ChannelsPage_SelectedChannelId;
                ChannelsPage_ListContent = settings.ChannelsPage_ListContent;
            }
        }
        catch (JsonException)
        {
        }
    }
}
