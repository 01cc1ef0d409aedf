using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using ObsaNo.EntityFramework;
using ObsaNo.Tests;
using ObsaNo.UI;
using ObsaNo.UI.IocConfig;
using ObsaNo.UI.ViewModels;
using ObsaNo.UI.Views;
using ReactiveUI.Avalonia;

[assembly: AvaloniaTestApplication(typeof(TestHost))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObsaNo.Tests;

/// <summary>Starts the program's own classes the way App does, on a fresh data folder per call.</summary>
public static class TestHost
{
    public static string RepositoryRoot { get; } = FindRoot();

    public static AppBuilder BuildAvaloniaApp()
    {
        UseDataFolder(Directory.CreateTempSubdirectory("obsano-app").FullName);
        AppBuilder builder = AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).UseReactiveUI(_ => { });
        // The headless runner only sets an app up; give it the desktop lifetime the program runs under, never started.
        typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(builder, new ClassicDesktopStyleApplicationLifetime());
        return builder;
    }

    /// <summary>Points the program's database and settings.json at the given folder.</summary>
    public static void UseDataFolder(string root)
    {
        // The folders must exist, or the runtime reports no application-data folder at all.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "data")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "config")).FullName);
    }

    public static async Task<ServiceProvider> StartAsync(string? dataFolder = null)
    {
        UseDataFolder(dataFolder ?? Directory.CreateTempSubdirectory("obsano").FullName);
        ServiceProvider services = new ServiceCollection().ConfigureServices().BuildServiceProvider();
        using (IServiceScope scope = services.CreateScope())
        {
            scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();
        }

        await services.InitializeServicesAsync();
        return services;
    }

    public static IClassicDesktopStyleApplicationLifetime Desktop =>
        (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;

    /// <summary>Shows the main window over the given container as the desktop's main window, where dialogs open.</summary>
    public static MainWindow ShowMainWindow(IServiceProvider services)
    {
        MainWindow window = new() { DataContext = services.GetRequiredService<MainWindowViewModel>() };
        Desktop.MainWindow = window;
        window.Show();
        return window;
    }

    /// <summary>Runs the UI jobs until the condition holds or the time is up.</summary>
    public static bool Until(Func<bool> condition, int timeoutMs = 15000)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > timeoutMs)
            {
                return false;
            }

            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }

        return true;
    }

    /// <summary>A local port that nothing listens on.</summary>
    public static int FreePort()
    {
        using TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    private static string FindRoot()
    {
        DirectoryInfo? directory = new(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "ObsaNo.slnx")))
        {
            directory = directory.Parent;
        }

        return directory?.FullName ?? throw new InvalidOperationException("ObsaNo.slnx not found");
    }
}

/// <summary>The stand-in Xtream server from stubs/, on a free local port.</summary>
public sealed class StubServer : IDisposable
{
    private readonly Process _process;

    public StubServer()
    {
        Port = TestHost.FreePort();
        _process = Process.Start(new ProcessStartInfo("python3",
            [Path.Combine(TestHost.RepositoryRoot, "stubs", "xtream", "server.py"), Port.ToString()])
        {
            RedirectStandardOutput = true
        })!;
        _process.StandardOutput.ReadLine();
        using TcpClient client = new();
        for (int attempt = 0; attempt < 50 && !client.Connected; attempt++)
        {
            try { client.Connect(IPAddress.Loopback, Port); }
            catch (SocketException) { Thread.Sleep(100); }
        }
    }

    public int Port { get; }

    public Uri Url => new($"http://127.0.0.1:{Port}");

    public void Dispose() => _process.Kill();
}
