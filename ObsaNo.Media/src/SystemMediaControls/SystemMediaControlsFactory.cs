/*
 * Picks the media-controls implementation. On macOS it builds the Now Playing backend. Anywhere
 * else, or if building that backend throws, it returns an inert object that accepts every call and
 * never raises an event.
 */
namespace ObsaNo.Media.SystemMediaControls;

/// <summary>Chooses the OS media-controls backend; degrades to a null implementation elsewhere.</summary>
public static class SystemMediaControlsFactory
{
    public static ISystemMediaControls Create()
    {
        // Any exception from creating the macOS backend is swallowed, so callers always receive a
        // usable object.
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                return new Apple.MacNowPlayingControls();
            }
        }
        catch
        {
            // Fall back to the null implementation.
        }

        return new NullSystemMediaControls();
    }

    private sealed class NullSystemMediaControls : ISystemMediaControls
    {
        /// <summary>
        /// Empty accessors discard subscriptions, so handlers are never stored or invoked.
        /// </summary>
        public event EventHandler? PlayRequested { add { } remove { } }
        public event EventHandler? PauseRequested { add { } remove { } }
        public event EventHandler? TogglePlayPauseRequested { add { } remove { } }

        public void Update(string title, bool isPlaying, bool isLive)
        {
        }

        public void Clear()
        {
        }

        public void Dispose()
        {
        }
    }
}
