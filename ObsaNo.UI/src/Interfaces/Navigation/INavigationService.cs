/*
 * Asks the main window to select the page of the given type.
 */
namespace ObsaNo.UI.Interfaces.Navigation;

public interface INavigationService
{
    IObservable<Type> NavigationRequested { get; }

    void NavigateTo<TPage>() where TPage : INavigationPage;
}
