/*
 * A stack of breadcrumbs whose top entry is the page shown. The generic form gives each host page
 * its own stack.
 */
using System.Collections.ObjectModel;
using ObsaNo.UI.Interfaces.Navigation;
using ObsaNo.UI.ViewModels.Navigation.Common;
using ReactiveUI;

namespace ObsaNo.UI.Interfaces.Services;

public interface IBreadcrumbNavigationService
{
    ReadOnlyObservableCollection<BreadcrumbViewModel> Breadcrumbs { get; }
    ReactiveObject CurrentPage { get; }
    void GoBackTo(BreadcrumbViewModel breadcrumb);
    void GoBack();
    void Navigate(string title, ReactiveObject page);
}

public interface IBreadcrumbNavigationService<T> : IBreadcrumbNavigationService
    where T : INavigationPage;
