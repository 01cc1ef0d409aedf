/*
 * Checks that an accent color preset is written to settings.json under the data folder's config
 * directory and read back by a new container on the same folder. While another handle locks the
 * file, a change is skipped without stopping later saves. Turning the system accent color back on
 * clears the stored color to null.
 */
using System.Reactive.Linq;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using ObsaNo.UI.Interfaces.Services;
using ObsaNo.UI.ViewModels.Navigation.Pages;

namespace ObsaNo.Tests;

public class SettingsTests
{
    [AvaloniaFact]
    public async Task AChosenPresetIsSavedAndReadOnTheNextStart()
    {
        string folder = Directory.CreateTempSubdirectory("obsano").FullName;
        await using (var services = await TestHost.StartAsync(folder))
        {
            SettingsPageViewModel settings = services.GetRequiredService<SettingsPageViewModel>();
            Assert.True(settings.UseSystemAccentColor);
            await settings.SelectPresetAccentColorCommand.Execute(Color.Parse("#0078D4"));
            Assert.False(settings.UseSystemAccentColor);
            // The config folder comes from XDG_CONFIG_HOME, which UseDataFolder points inside the
            // test folder.
            string file = Path.Combine(folder, "config", "ObsaNo", "settings.json");
            Assert.True(TestHost.Until(() => File.Exists(file)));

            // A change saved while another process holds the file is skipped, and later changes are still saved.
            using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                await settings.SelectPresetAccentColorCommand.Execute(Color.Parse("#FF8C00"));
                // The lock is held for 600 ms before release, so the save of #FF8C00 is attempted
                // while the file is locked.
                Thread.Sleep(600);
            }

            await settings.SelectPresetAccentColorCommand.Execute(Color.Parse("#E81123"));
            // Only the last preset must reach the file once the lock is gone.
            Assert.True(TestHost.Until(() => File.ReadAllText(file).Contains("#E81123")));
        }

        await using (var services = await TestHost.StartAsync(folder))
        {
            SettingsPageViewModel settings = services.GetRequiredService<SettingsPageViewModel>();
            Assert.Equal("#E81123", services.GetRequiredService<IAppSettings>().AccentColor);
            Assert.Equal(Color.Parse("#E81123"), settings.AccentColor);

            settings.UseSystemAccentColor = true;
            Assert.Null(services.GetRequiredService<IAppSettings>().AccentColor);
        }
    }
}
