/*
 * Keeps the FluentAvalonia theme's accent colour in step with the AccentColor setting, applying
 * each value on the UI thread. A parsable colour string becomes the custom accent; a null or
 * unparsable one clears it and falls back to the user's system accent.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using ObsaNo.Common.Interfaces;
using ObsaNo.UI.Interfaces.Services;
using FluentAvalonia.Styling;
using ReactiveUI;

namespace ObsaNo.UI.Services;

public class ThemeService : IAsyncInitializer
{
    private readonly IAppSettings _appSettings;

    public ThemeService(IAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    public Task InitializeAsync(CancellationToken cancellationToken)
    {
        _appSettings.WhenAnyValue(x => x.AccentColor)
            .Subscribe(accent => Dispatcher.UIThread.Invoke(() => ApplyAccentColor(accent)));

        return Task.CompletedTask;
    }

    private static void ApplyAccentColor(string accent)
    {
        var theme = Application.Current?.Styles.OfType<FluentAvaloniaTheme>().FirstOrDefault();
        // With no FluentAvalonia theme among the application styles, the value is ignored.
        if (theme == null)
            return;

        if (accent != null && Color.TryParse(accent, out var color))
        {
            theme.PreferUserAccentColor = false;
            theme.CustomAccentColor = color;
            return;
        }

        theme.CustomAccentColor = null;
        theme.PreferUserAccentColor = true;
    }
}
