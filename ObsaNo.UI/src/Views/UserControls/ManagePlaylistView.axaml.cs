/*
 * Code-behind for the playlist form; its markup holds every binding.
 */
using Avalonia.Controls;

namespace ObsaNo.UI.Views.UserControls;

public partial class ManagePlaylistView : UserControl
{
    public ManagePlaylistView()
    {
        // Loads the markup; named controls like PasswordBox exist only afterwards.
        InitializeComponent();
    }
}
