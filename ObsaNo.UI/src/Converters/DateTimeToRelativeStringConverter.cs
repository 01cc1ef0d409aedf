/*
 * Shows a date as the time since then ("just now", "5 minutes ago", "3 days ago"), or "Never"
 * for no date.
 */
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;

namespace ObsaNo.UI.Converters;

public class DateTimeToRelativeStringConverter : MarkupExtension, IValueConverter
{
    public override object ProvideValue(IServiceProvider serviceProvider) => this;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not DateTime date)
        {
            return "Never";
        }

        // Dates from the database carry no kind; they are stored in UTC.
        TimeSpan age = DateTime.UtcNow - (date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : date);
        return age.TotalMinutes < 1 ? "just now"
            : age.TotalHours < 1 ? Ago((int)age.TotalMinutes, "minute")
            : age.TotalDays < 1 ? Ago((int)age.TotalHours, "hour")
            : Ago((int)age.TotalDays, "day");
    }

    private static string Ago(int count, string unit) => $"{count} {unit}{(count == 1 ? "" : "s")} ago";

    /// <summary>Shown values are not written back.</summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}
