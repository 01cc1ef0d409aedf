/*
 * Code-behind that only loads the XAML layout for the playlist-management screen.
 */
using Avalonia;
using Avalonia.Controls;

namespace ObsaNo.UI.Views.UserControls;

public partial class ManagePlaylistsView : UserControl
{
    public ManagePlaylistsView()
    {
        InitializeComponent();
    }
}
