/*
 * Publishes playback state to macOS through Objective-C messages and relays system media-key
 * commands back as .NET events. Update builds a fresh info dictionary holding the title, live flag
 * and playback rate, then hands it and a playback state to the now-playing center; Clear empties
 * that display. Native command callbacks arrive in static trampolines, which find the active
 * instance through s_current and raise the matching event. Dispose clears the display, detaches
 * the target from every command and releases it, after which every public call returns at once.
 */
using System.Runtime.InteropServices;
using ObsaNo.Media.Backends.Apple;
using static ObsaNo.Media.Backends.Apple.ObjC;

namespace ObsaNo.Media.SystemMediaControls.Apple;

/// <summary>
/// macOS Now Playing integration: the Media-hotkey remote commands (MPRemoteCommandCenter) plus the
/// Control Center / lock-screen "now playing" display (MPNowPlayingInfoCenter).
/// </summary>
internal sealed class MacNowPlayingControls : ISystemMediaControls
{
    private static readonly nint s_selSharedCommandCenter = Sel("sharedCommandCenter");
    private static readonly nint s_selDefaultCenter = Sel("defaultCenter");
    private static readonly nint s_selAddTargetAction = Sel("addTarget:action:");
    private static readonly nint s_selRemoveTarget = Sel("removeTarget:");
    private static readonly nint s_selSetEnabled = Sel("setEnabled:");
    private static readonly nint s_selSetNowPlayingInfo = Sel("setNowPlayingInfo:");
    private static readonly nint s_selSetPlaybackState = Sel("setPlaybackState:");
    private static readonly nint s_selDictionary = Sel("dictionary");
    private static readonly nint s_selSetObjectForKey = Sel("setObject:forKey:");
    private static readonly nint s_selNumberWithBool = Sel("numberWithBool:");
    private static readonly nint s_selNumberWithDouble = Sel("numberWithDouble:");
    private static readonly nint s_selAlloc = Sel("alloc");
    private static readonly nint s_selInit = Sel("init");
    private static readonly nint s_selOnPlay = Sel("onPlay:");
    private static readonly nint s_selOnPause = Sel("onPause:");
    private static readonly nint s_selOnToggle = Sel("onTogglePlayPause:");

    /// <summary>
    /// Status returned to each remote command; the trampolines report success whether or not any
    /// handler ran.
    /// </summary>
    private const long HandlerStatusSuccess = 0;
    private const long PlaybackStatePlaying = 1;
    private const long PlaybackStatePaused = 2;
    private const long PlaybackStateStopped = 3;

    // Trampolines can't capture, so the active instance is reachable through this static.
    private static MacNowPlayingControls? s_current;

    private readonly nint _target;
    private readonly nint _nowPlayingCenter;
    private readonly nint _keyTitle;
    private readonly nint _keyIsLiveStream;
    private readonly nint _keyPlaybackRate;
    private readonly (nint Command, nint Enabled)[] _commands;
    private bool _disposed;

    public event EventHandler? PlayRequested;
    public event EventHandler? PauseRequested;
    public event EventHandler? TogglePlayPauseRequested;

    public void Update(string title, bool isPlaying, bool isLive)
    {
        if (_disposed)
        {
            return;
        }

        // Drains the autoreleased dictionary, string and numbers created below once Update
        // returns.
        using var pool = AutoreleasePool.Push();

        var info = Send(Class("NSMutableDictionary"), s_selDictionary);
        // A null or blank title is left out of the dictionary rather than stored as an empty
        // entry.
        if (!string.IsNullOrWhiteSpace(title))
        {
            SendVoid(info, s_selSetObjectForKey, NSString(title), _keyTitle);
        }

        SendVoid(info, s_selSetObjectForKey, SendWithBool(Class("NSNumber"), s_selNumberWithBool, isLive), _keyIsLiveStream);
        // Rate is 1.0 while playing and 0.0 while paused, agreeing with the playing/paused state
        // set below.
        SendVoid(info, s_selSetObjectForKey, Send(Class("NSNumber"), s_selNumberWithDouble, isPlaying ? 1d : 0d), _keyPlaybackRate);

        SendVoid(_nowPlayingCenter, s_selSetNowPlayingInfo, info);
        SendVoid(_nowPlayingCenter, s_selSetPlaybackState, isPlaying ? PlaybackStatePlaying : PlaybackStatePaused);
    }

    public void Clear()
    {
        if (_disposed)
        {
            return;
        }

        // Passing a null pointer as the info removes the now-playing entry, and the state becomes
        // stopped.
        SendVoid(_nowPlayingCenter, s_selSetNowPlayingInfo, nint.Zero);
        SendVoid(_nowPlayingCenter, s_selSetPlaybackState, PlaybackStateStopped);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Must run before _disposed is set, because Clear returns immediately once the instance is
        // marked disposed.
        Clear();

        _disposed = true;
        foreach (var (command, _) in _commands)
        {
            SendVoid(command, s_selRemoveTarget, _target);
        }

        Release(_target);

        // Only the registered instance unhooks itself, so disposing a different instance leaves
        // the active one receiving commands.
        if (ReferenceEquals(s_current, this))
        {
            s_current = null;
        }
    }

    /// <summary>
    /// Called from native code with the receiver, selector and command event; the long result is
    /// the handler status.
    /// </summary>
    [UnmanagedCallersOnly]
    private static long OnPlay(nint self, nint selector, nint commandEvent) => Raise(c => c.PlayRequested);

    [UnmanagedCallersOnly]
    private static long OnPause(nint self, nint selector, nint commandEvent) => Raise(c => c.PauseRequested);

    [UnmanagedCallersOnly]
    private static long OnToggle(nint self, nint selector, nint commandEvent) => Raise(c => c.TogglePlayPauseRequested);

    private static long Raise(Func<MacNowPlayingControls, EventHandler?> handler)
    {
        try
        {
            // Read once into a local so the same instance is checked and used even if s_current
            // changes meanwhile.
            var instance = s_current;
            if (instance is not null)
            {
                handler(instance)?.Invoke(instance, EventArgs.Empty);
            }
        }
        catch
        {
            // Never let an exception unwind into Objective-C.
        }

        return HandlerStatusSuccess;
    }
}
