using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ObsaNo.EntityFramework.IocConfig;

public static class ServiceExtensions
{
    /// <summary>
    /// Each repository gets its own context (transient), so the singleton repositories can run at
    /// the same time without sharing one context.
    /// </summary>
    public static IServiceCollection AddFileSqliteDatabase(this IServiceCollection services, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);

        return services.AddDbContext<AppDbContext>(
            options => options.UseSqlite($"Data Source={path}"),
            ServiceLifetime.Transient,
            ServiceLifetime.Singleton);
    }
}
