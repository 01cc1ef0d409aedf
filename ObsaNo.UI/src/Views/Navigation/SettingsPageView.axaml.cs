/*
 * Code-behind only; the accent settings are bound in the markup.
 */
using Avalonia.Controls;

namespace ObsaNo.UI.Views.Navigation;

public partial class SettingsPageView : UserControl
{
    public SettingsPageView()
    {
        InitializeComponent();
    }
}
