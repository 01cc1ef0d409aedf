/*
 * Templated control pairing a FluentAvalonia symbol with optional text, an optional second symbol
 * named for hover, and a ColourAction mode. All four are one-way, non-inherited styled properties
 * with plain wrapper accessors. The control itself performs no hover swap or recolouring; these
 * values only feed its template and styles.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using ObsaNo.UI.Enums;
using FluentAvalonia.UI.Controls;

namespace ObsaNo.UI.Views.UserControls.Common
{
    public class SymbolContent : TemplatedControl
    {
        /// <summary>
        /// Defines the <see cref="Icon"/> property
        /// </summary>
        public static readonly StyledProperty<FASymbol> IconProperty =
            AvaloniaProperty.Register<SymbolContent, FASymbol>(nameof(Icon), default, false, BindingMode.OneWay);

        /// <summary>
        /// Defines the <see cref="HoverIcon"/> property
        /// </summary>
        public static readonly StyledProperty<FASymbol?> HoverIconProperty =
            AvaloniaProperty.Register<SymbolContent, FASymbol?>(nameof(HoverIcon), null, false, BindingMode.OneWay);

        /// <summary>
        /// Defaults to null, which leaves the control with no text to show.
        /// </summary>
        public static readonly StyledProperty<string?> TextProperty =
            AvaloniaProperty.Register<SymbolContent, string?>(nameof(Text), null, false, BindingMode.OneWay);

        /// <summary>
        /// Defaults explicitly to ColourAction.None, and binds one-way like the other properties.
        /// </summary>
        public static readonly StyledProperty<ColourAction> ColourActionProperty =
            AvaloniaProperty.Register<SymbolContent, ColourAction>(
         nameof(ColourAction),
         ColourAction.None,
         false,
         BindingMode.OneWay
     );
        /// <summary>
        /// Registered with default, so an unset Icon reads as FASymbol's zero value.
        /// </summary>
        public FASymbol Icon
        {
            get { return GetValue(IconProperty); }
            set
            {
                SetValue(IconProperty, value);
            }
        }

        /// <summary>
        /// Nullable and null by default, so template logic can tell that no hover symbol was
        /// chosen.
        /// </summary>
        public FASymbol? HoverIcon
        {
            get { return GetValue(HoverIconProperty); }
            set
            {
                SetValue(HoverIconProperty, value);
            }
        }


        public string? Text
        {
            get { return GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public ColourAction ColourAction
        {
            get { return GetValue(ColourActionProperty); }
            set { SetValue(ColourActionProperty, value); }
        }
    }
}
