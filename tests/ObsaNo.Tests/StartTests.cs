/*
 * Checks the app that TestHost.BuildAvaloniaApp sets up: its main window and view model, the page
 * list and single footer page, the player page being selected, and the app's initialization
 * finishing, the last two polled with Until.
 */
using Avalonia.Headless.XUnit;
using ObsaNo.UI.ViewModels;
using ObsaNo.UI.ViewModels.Navigation.Pages;
using ObsaNo.UI.Views;

namespace ObsaNo.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void TheAppOpensItsMainWindowOnThePlayerPageAndFinishesStarting()
    {
        var desktop = TestHost.Desktop;
        // IsType fails if the desktop lifetime has no MainWindow or one of another type.
        MainWindow window = Assert.IsType<MainWindow>(desktop.MainWindow);
        var main = Assert.IsType<MainWindowViewModel>(window.DataContext);
        window.Show();

        Assert.Equal(["Player", "Channels", "Playlists"], main.NavigationItems.Select(page => page.Title));
        Assert.Equal("Settings", Assert.Single(main.FooterNavigationItems).Title);
        Assert.True(TestHost.Until(() => main.SelectedNavigationItem is PlayerPageViewModel));
        var playlists = main.NavigationItems.OfType<PlaylistsPageViewModel>().Single();
        Assert.True(TestHost.Until(() => playlists.AppInitializationService.IsInitialized));
        window.Close();
    }
}
