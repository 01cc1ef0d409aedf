/*
 * Splits the injected pages into main and footer lists by whether they implement
 * IFooterNavigationPage. It selects a page when the navigation service emits a type equal to that
 * page's runtime type. Notifications are passed through from the notification service.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using ObsaNo.UI.Interfaces.Navigation;
using ObsaNo.UI.Interfaces.Services;
using ObsaNo.UI.Reactive;
using ObsaNo.UI.ViewModels.Common;
using ObsaNo.UI.ViewModels.Player;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace ObsaNo.UI.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{

    [Reactive(SetModifier = AccessModifier.Private)]
    private IList<INavigationPage> _navigationItems;


    [Reactive(SetModifier = AccessModifier.Private)]
    private IList<INavigationPage> _footerNavigationItems;


    [Reactive]
    private INavigationPage _selectedNavigationItem;


    [Reactive(SetModifier = AccessModifier.Private)]
    private MediaVideoPlayerViewModel _videoPlayerViewModel;


    public ReadOnlyObservableCollection<NotificationViewModel> Notifications { get; }

    public MainWindowViewModel(IEnumerable<INavigationPage> pages, MediaVideoPlayerViewModel videoPlayerViewModel,
        INavigationService navigationService, INotificationService notificationService)
    {
        Notifications = notificationService.Notifications;

        // Materialized once, so both filters and the later type lookup work on the same page
        // instances.
        var allPages = pages.ToList();
        NavigationItems = allPages.Where(p => p is not IFooterNavigationPage).ToList();
        FooterNavigationItems = allPages.Where(p => p is IFooterNavigationPage).ToList();
        VideoPlayerViewModel = videoPlayerViewModel;

        // Matching uses exact type equality, so a request for a base type matches no subclass
        // page. Unmatched types are dropped, and the selection is set on the UI scheduler so the
        // bound property changes on the UI thread.
        navigationService.NavigationRequested
            .Select(type => allPages.FirstOrDefault(p => p.GetType() == type))
            .WhereNotNull()
            .ObserveOn(UiScheduler.Instance)
            .Subscribe(page => { SelectedNavigationItem = page; });
    }
}
