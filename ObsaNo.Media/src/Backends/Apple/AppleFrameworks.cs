/*
 * Resolves Apple system framework paths and reads pointer-valued constants they export at runtime.
 * CoreVideo lookups share one lazily loaded handle, while Constant loads the given framework on
 * every call.
 */
using System;
using System.Runtime.InteropServices;

namespace ObsaNo.Media.Backends.Apple;

internal static class AppleFrameworks
{
    public const string AVFoundation = "/System/Library/Frameworks/AVFoundation.framework/AVFoundation";
    public const string CoreVideo    = "/System/Library/Frameworks/CoreVideo.framework/CoreVideo";
    public const string QuartzCore   = "/System/Library/Frameworks/QuartzCore.framework/QuartzCore";
    public const string MediaPlayer  = "/System/Library/Frameworks/MediaPlayer.framework/MediaPlayer";

    /// <summary>Loads the AVFoundation framework into the process.</summary>
    public static void EnsureAvFoundationLoaded() => NativeLibrary.Load(AVFoundation);

    /// <summary>Reads a pointer variable exported by the CoreVideo framework.</summary>
    public static nint CoreVideoConstant(string name)
    {
        // The export address points at the variable itself, so one pointer read is needed to get
        // its value.
        nint exported = NativeLibrary.GetExport(s_coreVideo.Value, name);
        return Marshal.ReadIntPtr(exported);
    }

    /// <summary>Framework-exported constant, e.g. AVMediaTypeVideo.</summary>
    public static nint Constant(string framework, string name)
    {
        // NativeLibrary.GetExport throws if the symbol is not exported, so an unknown name fails
        // here.
        nint library = NativeLibrary.Load(framework);
        nint exported = NativeLibrary.GetExport(library, name);
        return Marshal.ReadIntPtr(exported);
    }

    /// <summary>
    /// Lazy's default thread-safe mode runs this load at most once, even under concurrent first
    /// calls.
    /// </summary>
    private static readonly Lazy<nint> s_coreVideo = new(() => NativeLibrary.Load(CoreVideo));
}
