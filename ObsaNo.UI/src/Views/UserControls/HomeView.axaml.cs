/*
 * Loads the home screen's XAML layout; its base view is typed to HomeViewModel.
 */
using ObsaNo.UI.ViewModels;

namespace ObsaNo.UI.Views.UserControls;

public partial class HomeView : BaseView<HomeViewModel>
{
    public HomeView()
    {
        InitializeComponent();
    }
}
