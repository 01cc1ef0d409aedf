/*
 * Exposes a styled Visibility value for the control template to bind to; the CLR property only
 * reads and writes the registered styled property.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using ObsaNo.DTO.Enums;

namespace ObsaNo.UI.Views.UserControls;

public class ChannelVisibilityControl : TemplatedControl
{
    public static readonly StyledProperty<Visibility> VisibilityProperty =
        AvaloniaProperty.Register<ChannelVisibilityControl, Visibility>(nameof(Visibility));

    public Visibility Visibility
    {
        get => GetValue(VisibilityProperty);
        set => SetValue(VisibilityProperty, value);
    }
}
