/*
 * Builds the container from ConfigureServices, creates the database schema when the file is new,
 * shows the main window with its view model and, once the UI thread runs, starts the registered
 * initializers; the pages show their loading state until they finish.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ObsaNo.EntityFramework;
using ObsaNo.UI.IocConfig;
using ObsaNo.UI.ViewModels;
using ObsaNo.UI.Views;

namespace ObsaNo.UI;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        IServiceProvider services = new ServiceCollection().ConfigureServices().BuildServiceProvider();
        using (IServiceScope scope = services.CreateScope())
        {
            scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();
        }

        DataTemplates.Add(services.GetRequiredService<ViewLocator>());

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow { DataContext = services.GetRequiredService<MainWindowViewModel>() };
        }

        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                await services.InitializeServicesAsync();
            }
            catch (Exception ex)
            {
                services.GetRequiredService<ILogger<App>>().LogError(ex, "Start-up failed");
            }
        });

        base.OnFrameworkInitializationCompleted();
    }
}
