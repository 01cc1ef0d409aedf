/*
 * Keeps a stack of breadcrumbs and, after each call, sets CurrentPage to the content of the
 * breadcrumb it ends on. Navigate pushes a breadcrumb and marks it as the first one when the stack
 * was empty. GoBack pops the top breadcrumb but never the last remaining one. GoBackTo removes
 * every breadcrumb above the one given.
 */
using System.Collections.ObjectModel;
using ObsaNo.UI.Interfaces.Navigation;
using ObsaNo.UI.Interfaces.Services;
using ObsaNo.UI.ViewModels;
using ObsaNo.UI.ViewModels.Navigation.Common;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace ObsaNo.UI.Services;

public partial class BreadcrumbNavigationService<T> : ViewModelBase, IBreadcrumbNavigationService<T>
    where T : INavigationPage
{
    /// <summary>
    /// Changed only here, while views see it through the read-only Breadcrumbs wrapper.
    /// </summary>
    private readonly ObservableCollection<BreadcrumbViewModel> _breadcrumbs = new();

    [Reactive(SetModifier = AccessModifier.Private)]
    private ReactiveObject _currentPage = null!;

    public BreadcrumbNavigationService()
    {
        Breadcrumbs = new ReadOnlyObservableCollection<BreadcrumbViewModel>(_breadcrumbs);
    }

    public ReadOnlyObservableCollection<BreadcrumbViewModel> Breadcrumbs { get; }

    public void GoBackTo(BreadcrumbViewModel breadcrumb)
    {
        var index = _breadcrumbs.IndexOf(breadcrumb);

        // Does nothing for a breadcrumb that is not in this stack.
        if (index == -1)
        {
            return;
        }

        // Removes from the end downwards, so the remaining indexes stay valid. For example, with 4
        // breadcrumbs and index 1, it removes 3 and then 2.
        for (var i = _breadcrumbs.Count - 1; i > index; i--)
        {
            _breadcrumbs.RemoveAt(i);
        }

        CurrentPage = Breadcrumbs[index].Content;
    }

    public void GoBack()
    {
        // Keeps the root breadcrumb, so the stack never becomes empty through GoBack.
        if (_breadcrumbs.Count <= 1)
        {
            return;
        }

        _breadcrumbs.RemoveAt(_breadcrumbs.Count - 1);
        CurrentPage = Breadcrumbs[^1].Content;
    }

    public void Navigate(string title, ReactiveObject page)
    {
        var breadcrumb = new BreadcrumbViewModel(this, _breadcrumbs.Count == 0, title, page);

        _breadcrumbs.Add(breadcrumb);

        CurrentPage = breadcrumb.Content;
    }
}
