using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using ObsaNo.UI;
using ObsaNo.UI.ViewModels;
using ObsaNo.UI.ViewModels.Navigation.Pages;
using ObsaNo.UI.Views;

namespace ObsaNo.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void TheAppOpensItsMainWindowOnThePlayerPageAndFinishesStarting()
    {
        // The headless session runs App without a desktop lifetime; start one more App with one, as a desktop does.
        ClassicDesktopStyleApplicationLifetime desktop = new();
        App app = new() { ApplicationLifetime = desktop };
        app.Initialize();
        app.OnFrameworkInitializationCompleted();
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
