/*
 * A page listed in the navigation footer instead of the main list.
 */
namespace ObsaNo.UI.Interfaces.Navigation;

public interface IFooterNavigationPage : INavigationPage;
