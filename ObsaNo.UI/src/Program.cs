/*
 * Starts the Avalonia desktop application with ReactiveUI's integration.
 */
using Avalonia;
using ReactiveUI.Avalonia;

namespace ObsaNo.UI;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .WithDataAnnotationsValidation()
            .LogToTrace()
            .UseReactiveUI(_ => { });
}
