/*
 * Playlist list screen that feeds a shared editor view model and pushes it onto the breadcrumb
 * trail. Adding loads the editor empty, while editing and channel fetching load it with the
 * selected playlist. Deleting asks for confirmation and removes the playlist's channels and then
 * the playlist from the stores. Edit, delete and fetch are enabled only while a playlist is
 * selected.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ObsaNo.DTO.Models.Entities;
using ObsaNo.State.Interfaces;
using ObsaNo.UI.Helpers;
using ObsaNo.UI.Interfaces.Common;
using ObsaNo.UI.Interfaces.Services;
using ObsaNo.UI.ViewModels.Entities;
using ObsaNo.UI.ViewModels.Navigation.Pages;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace ObsaNo.UI.ViewModels.Manager;
using Channel = ObsaNo.DTO.Models.Entities.Channel;

public partial class ManagePlaylistsViewModel : ViewModelBase
{
  private readonly IBreadcrumbNavigationService<PlaylistsPageViewModel> _breadcrumbNavigationService;
  private readonly IStore<Channel> _channelStore;
  private readonly IDialogService _dialogService;
  private readonly IObservable<bool> _hasSelectedPlaylist;
  private readonly ManagePlaylistViewModel _managePlaylistViewModel;
  private readonly IStore<Playlist> _playlistStore;

  public ManagePlaylistsViewModel(IBreadcrumbNavigationService<PlaylistsPageViewModel> breadcrumbNavigationService,
    ISerializableViewModelCache<PlaylistViewModel> playlistViewModels, IDialogService dialogService,
    IStore<Playlist> playlistStore, IStore<Channel> channelStore, ManagePlaylistViewModel managePlaylistViewModel)
  {
    _breadcrumbNavigationService = breadcrumbNavigationService;
    _dialogService = dialogService;
    _playlistStore = playlistStore;
    _channelStore = channelStore;
    _managePlaylistViewModel = managePlaylistViewModel;
    // This stream drives the CanExecute of edit, delete and channel fetching, so all three disable
    // whenever the selection becomes null.
    _hasSelectedPlaylist = this.WhenAnyValue(vm => vm.SelectedPlaylist).Select(p => p is not null);
    playlistViewModels.Items.BindAll(out _playlists);
  }

  [Reactive(SetModifier = AccessModifier.Private)]
  private ReadOnlyObservableCollection<PlaylistViewModel> _playlists;

  [Reactive] private PlaylistViewModel _selectedPlaylist;

  [ReactiveCommand]
  private void AddPlaylist()
  {
    // One editor instance serves add, edit and fetch, so it is loaded before each use to replace
    // whatever was there before.
    _managePlaylistViewModel.Load();
    _breadcrumbNavigationService.Navigate("New Playlist", _managePlaylistViewModel);
  }

  [ReactiveCommand(CanExecute = nameof(_hasSelectedPlaylist))]
  private void EditPlaylist()
  {
    _managePlaylistViewModel.Load(SelectedPlaylist);
    _breadcrumbNavigationService.Navigate("Edit Playlist", _managePlaylistViewModel);
  }

  [ReactiveCommand(CanExecute = nameof(_hasSelectedPlaylist))]
  private async Task DeletePlaylistAsync()
  {
    // The id is captured first because the next line nulls the selection, which disables the
    // commands even if the user cancels the dialog.
    int id = SelectedPlaylist.Id;
    SelectedPlaylist = null;
    if (await _dialogService.ShowDeleteConfirmationDialogAsync("Playlist",
      "Deletion will result in deletion of the Playlist and all related Channels."))
    {
      // Channels are removed by PlaylistId before the playlist itself, so none remain pointing at
      // an id that no longer exists.
      await _channelStore.BulkDeleteAsync(channel => channel.PlaylistId == id);
      await _playlistStore.DeleteAsync(id);
    }
  }

  [ReactiveCommand(CanExecute = nameof(_hasSelectedPlaylist))]
  private async Task GetChannelsAsync()
  {
    // The playlist is loaded into the editor without navigating, and the fetch then runs through
    // that editor.
    _managePlaylistViewModel.Load(SelectedPlaylist);
    await _managePlaylistViewModel.GetChannelsAsync();
  }
}
