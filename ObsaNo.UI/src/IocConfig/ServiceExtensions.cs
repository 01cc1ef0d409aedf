using Avalonia.Controls.ApplicationLifetimes;
using ObsaNo.Common.Interfaces;
using ObsaNo.DTO.Interfaces;
using ObsaNo.DTO.Models.Entities;
using ObsaNo.Services;
using ObsaNo.Services.Interfaces;
using ObsaNo.Services.IocConfig;
using ObsaNo.State.Interfaces;
using ObsaNo.State.Stores;
using ObsaNo.UI.Interfaces.Common;
using ObsaNo.UI.Interfaces.Navigation;
using ObsaNo.UI.Interfaces.Services;
using ObsaNo.UI.Services;
using ObsaNo.UI.ViewModels;
using ObsaNo.UI.ViewModels.Channel;
using ObsaNo.UI.ViewModels.Common;
using ObsaNo.UI.ViewModels.Entities;
using ObsaNo.UI.ViewModels.Manager;
using ObsaNo.UI.ViewModels.Navigation.Pages;
using ObsaNo.UI.ViewModels.Player;
using ObsaNo.UI.Views;
using ObsaNo.UI.Views.Navigation;
using ObsaNo.UI.Views.UserControls;
using ObsaNo.XtremeApi.IocConfig;
using ObsaNo.EntityFramework.IocConfig;
using ObsaNo.EntityFramework.Interfaces;
using ObsaNo.EntityFramework.Repository;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;

namespace ObsaNo.UI.IocConfig;

public static class ServiceExtensions
{
    public static IServiceCollection ConfigureServices(this IServiceCollection services)
    {
        return services
            .AddLogging()
            .AddHttpClient()
            .RegisterSerializable()
            .RegisterEntityFramework()
            .RegisterXtremeApiServices()
            .RegisterServices()
            .RegisterUiServices()
            .RegisterVideoPlayer()
            .RegisterNavigation()
            .RegisterViewModels()
            .RegisterUserControls()
            .RegisterPages();
    }

    private static string GetApplicationPath()
    {
        var channel = "release";

        var localPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObsaNo", channel);
        Directory.CreateDirectory(localPath);
        return localPath;
    }

    private static IServiceCollection AddLogging(this IServiceCollection services)
    {
        Log.Logger = new LoggerConfiguration()
#if DEBUG
            .MinimumLevel.Debug()
#else
            .MinimumLevel.Information()
#endif
            .MinimumLevel.Override("Microsoft.EntityFrameworkCore", Serilog.Events.LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.Async(t => t.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {SourceContext} {Message:lj}{NewLine}{Exception}"))
            .CreateLogger();

        return services.AddLogging(builder =>
        {
            builder.ClearProviders();
            builder.AddSerilog(dispose: true);
        });
    }

    private static IServiceCollection RegisterVideoPlayer(this IServiceCollection services)
    {
        return services
            .AddSingleton<MediaVideoPlayerViewModel>()
            .AddSingleton<IPlayerService, PlayerService>();
    }

    private static IServiceCollection RegisterPage<TPageViewModel, TPageView>(this IServiceCollection services)
        where TPageViewModel : class, INavigationPage
        where TPageView : class
    {
        return services.AddSingleton<TPageViewModel>()
            .AddSingleton<TPageView>()
            .AddSingleton<INavigationPage>(s => s.GetRequiredService<TPageViewModel>());
    }

    private static IServiceCollection RegisterPages(this IServiceCollection services)
    {
        return services.RegisterPage<PlayerPageViewModel, PlayerPageView>()
            .RegisterPage<ChannelsPageViewModel, ChannelsPageView>()
            .RegisterPage<PlaylistsPageViewModel, PlaylistsPageView>()
            .RegisterPage<SettingsPageViewModel, SettingsPageView>();
    }

    private static IServiceCollection RegisterUserControls(this IServiceCollection services)
    {
        return services
            .AddSingleton<ManagePlaylistsView>()
            .AddSingleton<ManagePlaylistView>();
    }

    private static IServiceCollection RegisterSerializableModel<TModel>(this IServiceCollection services)
    where TModel : IIdentifier
    {
        return services.AddSingleton<Store<TModel>>()
            .AddSingleton<IStore<TModel>>(s => s.GetRequiredService<Store<TModel>>())
            .AddSingleton<IAsyncInitializer>(s => s.GetRequiredService<Store<TModel>>());
    }

    private static IServiceCollection RegisterSerializableViewModel
    <TViewModel, TModel>(this IServiceCollection services)
    where TViewModel : class, ISerializableViewModel<TModel>
    where TModel : IIdentifier
    {
        return services.RegisterSerializableModel<TModel>()
            .AddTransient<TViewModel>()
            .AddSingleton<ISerializableViewModelCache<TViewModel>,
                SerializableViewModelCache<TViewModel, TModel>>();
    }

    private static IServiceCollection RegisterSerializable(this IServiceCollection services)
    {
        return services.RegisterSerializableModel<ChannelTag>()
            .RegisterSerializableModel<ChannelGroup>()
            .RegisterSerializableViewModel<ChannelViewModel, Channel>()
            .RegisterSerializableViewModel<TagViewModel, Tag>()
            .RegisterSerializableViewModel<PlaylistViewModel, Playlist>();
    }

    private static IServiceCollection RegisterViewModels(this IServiceCollection services)
    {
        return services.AddSingleton<ViewLocator>()
            .AddSingleton<LoadedChannelViewModel>()
            .AddSingleton<LoadedGroupViewModel>()
            .AddTransient<ChannelActionsViewModel>()
            .AddSingleton<ManagePlaylistViewModel>()
            .AddSingleton<ManagePlaylistsViewModel>()
            .AddSingleton<MainWindowViewModel>();
    }

    private static IServiceCollection RegisterUiServices(this IServiceCollection services)
    {
        return services.AddSingleton<IClipboardService, ClipboardService>()
            .AddSingleton<AppSettings>()
            .AddSingleton<IAppSettings>(s => s.GetRequiredService<AppSettings>())
            .AddSingleton<IAsyncInitializer>(s => s.GetRequiredService<AppSettings>())
            .AddSingleton<ThemeService>()
            .AddSingleton<IAsyncInitializer>(s => s.GetRequiredService<ThemeService>())
            .AddSingleton<INavigationService, NavigationService>()
            .AddSingleton<INotificationService, NotificationService>()
            .AddSingleton<IQualityDetectionService, QualityDetectionService>()
            .AddSingleton<IAppInitializationService, AppInitializationService>();
    }

    /// <summary>
    /// Register the navigation services
    /// </summary>
    /// <param name="services">Services to populate</param>
    private static IServiceCollection RegisterNavigation(this IServiceCollection services)
    {
        return services.AddSingleton<IDialogService, DialogService>()
            .AddSingleton(typeof(IBreadcrumbNavigationService<>), typeof(BreadcrumbNavigationService<>));
    }

    /// <summary>
    /// Register the EF Core services
    /// </summary>
    /// <param name="services">Services to populate</param>
    private static IServiceCollection RegisterEntityFramework(this IServiceCollection services)
    {
        var path = GetApplicationPath();
        var localDbPath = Path.Combine(path, "ObsaNo.db");

        services.AddFileSqliteDatabase(localDbPath);

        return services.AddSingleton(typeof(IRepository<>), typeof(GenericRepository<>));
    }
}
