/*
 * Lets a playlist be created or edited, and lets it pull in channels from its source. Load fills
 * the reactive properties either from an existing playlist or with defaults. Id is the shared key:
 * a positive Id makes SaveAsync update that playlist instead of creating one, and GetChannelsAsync
 * uses Id to choose which stored channels to compare against. GetChannelsAsync runs inside a
 * progress dialog and fetches channels only for Xtreme sources. DetermineSyncResult sorts the
 * fetched channels into groups, the playlist records when its channels were fetched, the new and
 * modified ones are written to the channel store, and the dialog shows the counts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using ObsaNo.DTO.Enums;
using ObsaNo.DTO.Models.Entities;
using ObsaNo.DTO.Models.Results;
using ObsaNo.State.Interfaces;
using ObsaNo.UI.Interfaces.Services;
using ObsaNo.UI.ViewModels.Entities;
using ObsaNo.UI.ViewModels.Navigation.Pages;
using ObsaNo.UI.Validation;
using ObsaNo.XtremeApi.Interfaces.Factories;
using ReactiveUI.SourceGenerators;

namespace ObsaNo.UI.ViewModels.Manager;
using Channel = ObsaNo.DTO.Models.Entities.Channel;

public partial class ManagePlaylistViewModel : ViewModelBase
{
	private readonly IBreadcrumbNavigationService<PlaylistsPageViewModel> _breadcrumbNavigationService;
	private readonly IStore<Channel> _channelStore;
	private readonly IDialogService _dialogService;
	private readonly IStore<Playlist> _playlistStore;
	private readonly IXtremeServiceFactory _xtremeServiceFactory;

	[Reactive]
	private int _channelCount;

	[Reactive]
	private int _id;

	[Reactive]
	private bool _isPlaylistNew;

	[Reactive]
	private bool _isSaved;

	[Reactive]
	[MinLength(1, ErrorMessage = "Name cannot be empty")]
	private string _name;

	[Reactive]
	private string _password;

	[Reactive]
	[ValidUri(ErrorMessage = "Must be a valid Url")]
	private string _source;

	[Reactive]
	private PlaylistSourceType _sourceType;

	[Reactive]
	private string _username;

	public ManagePlaylistViewModel(
		IBreadcrumbNavigationService<PlaylistsPageViewModel> breadcrumbNavigationService,
		IDialogService dialogService,
		IStore<Playlist> playlistStore,
		IStore<Channel> channelStore,
		IXtremeServiceFactory xtremeServiceFactory)
	{
		_breadcrumbNavigationService = breadcrumbNavigationService;
		_dialogService = dialogService;
		_playlistStore = playlistStore;
		_channelStore = channelStore;
		_xtremeServiceFactory = xtremeServiceFactory;
	}

	/// <summary>
	/// Matches channels by Url. Example: saved A(url1, "News") and B(url2); fetched url1 "News HD"
	/// and url3. Result: url1 is modified and keeps A's Id, url3 is added, and B is missing.
	/// </summary>
	private static SyncResult<Channel> DetermineSyncResult(
		IList<Channel> retrievedChannels, IList<Channel> savedChannels)
	{
		// If several saved channels share a Url, only the first of them is used, so that
		// ToDictionary does not throw on a duplicate key.
		Dictionary<string, Channel> savedChannelByUrl = savedChannels
			.GroupBy(channel => channel.Url)
			.ToDictionary(group => group.Key, group => group.First());

		var seenUrls = new HashSet<string>();
		var unchanged = new List<Channel>();
		var modified = new List<Channel>();
		var added = new List<Channel>();

		foreach (Channel channel in retrievedChannels)
		{
			// Only the first fetched channel with a given Url counts; later ones with the same Url
			// are skipped.
			if (!seenUrls.Add(channel.Url))
			{
				continue;
			}

			if (!savedChannelByUrl.TryGetValue(channel.Url, out Channel? existing))
			{
				added.Add(channel);
				continue;
			}

			// LogoUrl is compared with ==, so two null logos count as equal.
			if (existing.Name == channel.Name && existing.LogoUrl == channel.LogoUrl)
			{
				// Stores the saved instance, not the fetched one, so its Id and PlaylistId are
				// kept.
				unchanged.Add(existing);
			}
			else
			{
				// Builds a new object that keeps the saved Id and Url and takes the fetched name
				// and logo. The Id is the key used later by UpdateManyAsync.
				modified.Add(new Channel
				{
					Id = existing.Id,
					Url = existing.Url,
					Name = channel.Name,
					LogoUrl = channel.LogoUrl
				});
			}
		}

		// A saved channel counts as missing when no fetched channel had its Url. Missing channels
		// are only counted, not deleted.
		return new SyncResult<Channel>
		{
			ExistingItems = unchanged,
			ModifiedItems = modified,
			NewItems = added,
			MissingItems = savedChannels.Where(channel => !seenUrls.Contains(channel.Url)).ToList()
		};
	}

	/// <summary>
	/// A null argument means a new playlist. In that case Id is 0, the text fields are empty and
	/// the source type defaults to M3u.
	/// </summary>
	public void Load(PlaylistViewModel? playlistViewModel = null)
	{
		IsPlaylistNew = playlistViewModel is null;
		IsSaved = playlistViewModel is not null;
		Id = playlistViewModel?.Id ?? 0;
		Name = playlistViewModel?.Name ?? string.Empty;
		Password = playlistViewModel?.Password ?? string.Empty;
		Username = playlistViewModel?.Username ?? string.Empty;
		SourceType = playlistViewModel?.SourceType ?? PlaylistSourceType.M3u;
		Source = playlistViewModel?.Source ?? string.Empty;
		ChannelCount = playlistViewModel?.Channels.Count ?? 0;
	}

	[ReactiveCommand]
	private async Task SaveAsync()
	{
		// Id 0 comes from Load for a new playlist. The update branch leaves SourceType unchanged.
		if (Id > 0)
		{
			await _playlistStore.UpdateAsync(Id, existingPlaylist =>
			{
				existingPlaylist.Name = Name;
				existingPlaylist.Source = Source;
				existingPlaylist.Username = Username;
				existingPlaylist.Password = Password;
			});
		}
		else
		{
			await _playlistStore.CreateAsync(new Playlist
			{
				Name = Name,
				SourceType = SourceType,
				Source = Source,
				Username = Username,
				Password = Password
			});
		}

		// Navigates back only after the store call has finished.
		_breadcrumbNavigationService.GoBack();
	}

	[ReactiveCommand]
	public async Task GetChannelsAsync()
	{
		await _dialogService.ShowProgressDialogAsync("Fetching Channels", async cancellationToken =>
		{
			var channelSyncResult = new SyncResult<Channel>();
			try
			{
				// For any other source type the default result is kept, so no channels are fetched
				// or written.
				if (SourceType == PlaylistSourceType.Xtreme)
				{
					var xtremeService = await _xtremeServiceFactory.CreateAsync(new Uri(Source), Username, Password)
						.ConfigureAwait(false);

					if (xtremeService is not null)
					{
						PlaylistFetcherResult result = await xtremeService.GetChannelsAsync(cancellationToken);

						List<Channel> savedChannels = _channelStore.Items.Items
							.Where(x => x.PlaylistId == Id)
							.ToList();

						channelSyncResult = DetermineSyncResult(result.Channels, savedChannels);
						await _playlistStore.UpdateAsync(Id, playlist => playlist.DateChannelsLastUpdated = DateTime.UtcNow);
					}
				}

				if (channelSyncResult.NewItems.Count > 0)
				{
					foreach (Channel channel in channelSyncResult.NewItems)
					{
						// New channels are linked to this playlist before they are created.
						channel.PlaylistId = Id;
					}

					await _channelStore.BulkCreateAsync(channelSyncResult.NewItems);
				}

				// Each modified channel is keyed by its saved Id, and the action copies over the
				// fetched name and logo.
				await _channelStore.UpdateManyAsync(
					channelSyncResult.ModifiedItems.ToDictionary(modified => modified.Id, modified => new Action<Channel>(channel =>
					{
						channel.Name = modified.Name;
						channel.LogoUrl = modified.LogoUrl;
					})));

				var message = $"Added: {channelSyncResult.NewItems.Count}.\n" +
				              $"Updated: {channelSyncResult.ModifiedItems.Count}.\n" +
				              $"Unchanged: {channelSyncResult.ExistingItems.Count}.\n" +
				              $"No longer listed: {channelSyncResult.MissingItems.Count}.";

				return (false, message);
			}
			catch (Exception)
			{
				// Any exception during fetch or save turns into this message instead of
				// propagating.
				return (true, "An error occured fetching the channels");
			}
			finally
			{
				// Runs on success and on failure. After a failure, the count comes from whatever
				// sync result had been set by then.
				ChannelCount = channelSyncResult.TotalItemsCount;
			}
		});
	}
}
