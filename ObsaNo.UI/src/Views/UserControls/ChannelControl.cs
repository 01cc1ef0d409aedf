/*
 * Declares a templated control with two styled properties, the channel view model to display and a
 * flag for showing its title, which styles, bindings and the control template can read.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using ObsaNo.UI.ViewModels.Channel;

namespace ObsaNo.UI.Views.UserControls;

public class ChannelControl : TemplatedControl
{
    /// <summary>
    /// Registered without a default, so LoadedChannel is null until something sets or binds it.
    /// </summary>
    public static readonly StyledProperty<LoadedChannelViewModel> LoadedChannelProperty =
        AvaloniaProperty.Register<ChannelControl, LoadedChannelViewModel>(nameof(LoadedChannel));
    /// <summary>
    /// Defaults to true, so the title shows unless it is turned off.
    /// </summary>
    public static readonly StyledProperty<bool> ShowTitleProperty =
        AvaloniaProperty.Register<ChannelControl, bool>(nameof(ShowTitle), true);

    /// <summary>
    /// Gets an object which hold all parameters for displaying a single channel on the screen this is so channel can be shared with DynamicChannelDisplayControl without changing the controls interface.
    /// </summary>
    public LoadedChannelViewModel LoadedChannel
    {
        // Reads and writes go through the Avalonia property system rather than a backing field, so
        // code and bindings share one value.
        get => GetValue(LoadedChannelProperty);
        set => SetValue(LoadedChannelProperty, value);
    }

    /// <summary>
    /// Gets a value indicating whether to the name of the channel should be show within this control.
    /// </summary>
    public bool ShowTitle
    {
        get => GetValue(ShowTitleProperty);
        set => SetValue(ShowTitleProperty, value);
    }
}
