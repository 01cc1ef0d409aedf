/*
 * Picks the playback backend for the current OS and never throws: an unsupported OS or a failing
 * constructor yields a NullMediaBackend that carries the reason.
 */
using System;
using System.Runtime.InteropServices;
using ObsaNo.Media.Backends.Apple;
using ObsaNo.Media.Backends.Windows;

namespace ObsaNo.Media.Backends;

/// <summary>
/// Chooses the native playback backend for the current operating system.
/// </summary>
internal static class MediaBackendFactory
{
    public static IMediaBackend Create(out string initializationError)
    {
        // Stays empty only when a native backend is returned; every other path reaches the
        // fallback with a message set.
        initializationError = string.Empty;
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                return new AvFoundationMediaBackend();
            }

            if (OperatingSystem.IsWindows())
            {
                return new MediaFoundationMediaBackend();
            }

            if (OperatingSystem.IsLinux())
            {
                return new StandInMediaBackend();
            }

            initializationError = $"Video playback is not implemented on {RuntimeInformation.OSDescription} yet.";
        }
        catch (Exception ex)
        {
            initializationError = $"Video playback could not start: {ex.Message}";
        }

        return new NullMediaBackend(initializationError);
    }
}
