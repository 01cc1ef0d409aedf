using System.Runtime.InteropServices;

namespace ObsaNo.Media.Backends.Apple;

internal static class QuartzCore
{
    /// <summary>Host time in seconds, the clock AVPlayerItemVideoOutput maps item times from.</summary>
    [DllImport(AppleFrameworks.QuartzCore)]
    public static extern double CACurrentMediaTime();
}
