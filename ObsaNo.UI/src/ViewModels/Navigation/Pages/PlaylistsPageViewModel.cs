/*
 * Navigation page that hosts playlist management in its own breadcrumb trail. The constructor
 * keeps the injected services and immediately navigates to the management list under "Playlists",
 * so that list is the trail's first entry. Further screens are pushed by the management view model
 * through a breadcrumb service of the same type.
 */
using ObsaNo.Services.Interfaces;
using ObsaNo.UI.Interfaces.Navigation;
using ObsaNo.UI.Interfaces.Services;
using ObsaNo.UI.ViewModels.Manager;
using FluentAvalonia.UI.Controls;
using ReactiveUI.SourceGenerators;

namespace ObsaNo.UI.ViewModels.Navigation.Pages;

public partial class PlaylistsPageViewModel : ViewModelBase, INavigationPage
{
  public PlaylistsPageViewModel(
    IAppInitializationService appInitializationService,
    IBreadcrumbNavigationService<PlaylistsPageViewModel> breadcrumbNavigationService,
    ManagePlaylistsViewModel managePlaylistsViewModel)
  {
    AppInitializationService = appInitializationService;
    BreadcrumbNavigationService = breadcrumbNavigationService;
    // Navigating in the constructor means the page already has content when it is first displayed.
    BreadcrumbNavigationService.Navigate("Playlists", managePlaylistsViewModel);
  }

  public IAppInitializationService AppInitializationService { get; }
  /// <summary>
  /// The generated property raises change notifications when the service is replaced.
  /// </summary>
  [Reactive] private IBreadcrumbNavigationService<PlaylistsPageViewModel> _breadcrumbNavigationService;

  public string Title => "Playlists";
  public FASymbol Icon => FASymbol.Library;
  public FASymbol SelectedIcon => FASymbol.LibraryFilled;
  public bool IsSelected { get; set; }
}
