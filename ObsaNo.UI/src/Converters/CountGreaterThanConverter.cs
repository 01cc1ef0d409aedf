/*
 * True when a bound count is greater than the parameter, or than zero when no parameter is given.
 */
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;

namespace ObsaNo.UI.Converters;

public class CountGreaterThanConverter : MarkupExtension, IValueConverter
{
    public override object ProvideValue(IServiceProvider serviceProvider) => this;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is int count && count > System.Convert.ToInt32(parameter ?? 0, CultureInfo.InvariantCulture);

    /// <summary>Shown values are not written back.</summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}
