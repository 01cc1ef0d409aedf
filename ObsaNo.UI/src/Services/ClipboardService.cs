/*
 * Writes text to the main window's clipboard when the app runs with a classic desktop lifetime.
 * With no current application, another lifetime, or no main window or clipboard, it quietly does
 * nothing.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using ObsaNo.Services.Interfaces;

namespace ObsaNo.UI.Services;

public class ClipboardService : IClipboardService
{
    public async Task SetTextAsync(string text)
    {
        if (Application.Current?.ApplicationLifetime is
            IClassicDesktopStyleApplicationLifetime
            {
                MainWindow.Clipboard: { } clipboard,
            })
        {
            await clipboard.SetTextAsync(text);
        }
    }
}
