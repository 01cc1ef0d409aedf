/*
 * Code-behind only; the page's visible behaviour comes from compiled bindings in its markup.
 */
namespace ObsaNo.UI.Views.Navigation
{
    using System.Runtime.CompilerServices;
    using Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Interactivity;
    using Avalonia.Markup.Xaml;
    using ObsaNo.UI.Views.UserControls.Common;

    public partial class PlaylistsPageView : UserControl
    {
        public PlaylistsPageView()
        {
            // Builds the grid and its two controls from markup.
            InitializeComponent();
        }
    }
}
