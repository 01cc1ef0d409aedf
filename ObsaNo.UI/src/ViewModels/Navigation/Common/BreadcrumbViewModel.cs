/*
 * One breadcrumb entry holding a title, the view model it displays and whether it starts the
 * trail. These values are only set in the constructor, and its command asks the navigation service
 * to return to a given entry.
 */
using ObsaNo.UI.Interfaces.Services;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace ObsaNo.UI.ViewModels.Navigation.Common;

public partial class BreadcrumbViewModel : ReactiveObject
{
  private readonly IBreadcrumbNavigationService _breadcrumbNavigationService;

  public BreadcrumbViewModel(IBreadcrumbNavigationService breadcrumbNavigationService, bool isFirst, string title,
    ReactiveObject content)
  {
    _breadcrumbNavigationService = breadcrumbNavigationService;
    IsFirst = isFirst;
    Content = content;
    Title = title;
  }

  /// <summary>
  /// The target comes from the command parameter, not from this instance, so any breadcrumb can be
  /// passed in.
  /// </summary>
  [ReactiveCommand]
  private void GoToPage(BreadcrumbViewModel breadcrumb) => _breadcrumbNavigationService.GoBackTo(breadcrumb);

  [Reactive(SetModifier = AccessModifier.Private)]
  private ReactiveObject _content;

  [Reactive(SetModifier = AccessModifier.Private)]
  private bool _isFirst;

  [Reactive(SetModifier = AccessModifier.Private)]
  private string _title;
}
