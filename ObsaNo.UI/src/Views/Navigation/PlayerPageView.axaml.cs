/*
 * Code-behind for a page whose markup declares no child content, so the control shows only
 * UserControl defaults.
 */
namespace ObsaNo.UI.Views.Navigation
{
    using System.Runtime.CompilerServices;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Data.Core;
    using Avalonia.Data.Core.Plugins;
    using Avalonia.Markup.Xaml;
    using Avalonia.Media;

    public partial class PlayerPageView : UserControl
    {
        public PlayerPageView()
        {
            // Builds the control from its paired markup.
            InitializeComponent();
        }
    }
}
