/*
 * Code-behind for the main window that keeps the video player's layout and visibility in step with
 * the window state and the selected page, and routes playback keys to it. On load it selects the
 * first player page if nothing is selected yet. Every window-state change, whether from a key or
 * from elsewhere, runs through ToggleWindowState so the player's grid placement and the menu's
 * visibility follow it.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ObsaNo.UI.ViewModels;
using ObsaNo.UI.ViewModels.Navigation.Pages;

namespace ObsaNo.UI.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Tunnel routing lets the window see keys before a focused child control can handle them,
        // such as Space on a button.
        AddHandler(KeyDownEvent, Window_OnKeyDown, RoutingStrategies.Tunnel);
        Loaded += (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm && vm.SelectedNavigationItem == null)
            {
                vm.SelectedNavigationItem = vm.NavigationItems
                    .OfType<PlayerPageViewModel>()
                    .FirstOrDefault();
            }
        };
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == WindowStateProperty)
            ToggleWindowState((WindowState)change.NewValue!);
    }

    public void ToggleWindowState(WindowState? windowState = null)
    {
        // With no argument the state flips: FullScreen gives Normal, and any other state,
        // Maximized included, gives FullScreen.
        var newWindowState = windowState ?? GetNextWindowState(WindowState);
        if (newWindowState == WindowState.FullScreen)
        {
            // Column 0 with a span of 2 covers the menu column too, so the player fills the whole
            // window.
            Grid.SetColumn(VideoPlayerControl, 0);
            Grid.SetColumnSpan(VideoPlayerControl, 2);
            NavigationView.IsVisible = false;
        }
        else
        {
            Grid.SetColumn(VideoPlayerControl, 1);
            Grid.SetColumnSpan(VideoPlayerControl, 1);
            NavigationView.IsVisible = true;
        }

        WindowState = newWindowState;
    }

    private bool IsPlayerPage => NavigationView.SelectedItem is PlayerPageViewModel;

    private void NavigationView_SelectionChanged(object? sender, FluentAvalonia.UI.Controls.FANavigationViewSelectionChangedEventArgs e)
    {
        if (IsPlayerPage)
            ShowPlayer();
        else
            HidePlayer();

        // Hiding the page content on the player page leaves the player as the only visible view.
        ContentControl.IsVisible = !IsPlayerPage;
    }

    private void Window_OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape returns to Normal on every page, even when the window is not full screen.
        if (e.Key == Key.Escape)
        {
            VideoPlayerControl.ResetCursor();
            ToggleWindowState(WindowState.Normal);
            e.Handled = true;
        }

        if (e.Key == Key.MediaPlayPause)
        {
            VideoPlayerControl.TogglePlayPause();
            e.Handled = true;
        }

        // Space and the arrow keys act only on the player page, so on other pages they reach the
        // page's own controls.
        if (e.Key == Key.Space && IsPlayerPage)
        {
            VideoPlayerControl.TogglePlayPause();
            e.Handled = true;
        }

        if (e.Key == Key.Left && IsPlayerPage)
        {
            VideoPlayerControl.SkipBack();
            e.Handled = true;
        }

        if (e.Key == Key.Right && IsPlayerPage)
        {
            VideoPlayerControl.SkipForward();
            e.Handled = true;
        }
    }

    private WindowState GetNextWindowState(WindowState windowState)
    {
        return windowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen;
    }

    private void HidePlayer()
    {
        VideoPlayerControl.IsVisible = false;
    }

    private void ShowPlayer()
    {
        VideoPlayerControl.IsVisible = true;
        Activate();
    }
}
