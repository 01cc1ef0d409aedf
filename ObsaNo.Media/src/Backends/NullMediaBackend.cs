/*
 * The backend contract met with fixed answers. Every query reports zero, false or "None", except
 * PlaybackRate, which reports normal speed. Every command does nothing. Open is the only member
 * that raises an event.
 */
namespace ObsaNo.Media.Backends;

/// <summary>
/// An inert backend used when no native backend can run: it plays nothing, hands out no frames
/// and reports the reason it stands in through <see cref="Reason"/> and ErrorOccurred on Open.
/// </summary>
internal sealed class NullMediaBackend(string reason) : IMediaBackend
{
    /// <summary>
    /// The empty accessors drop handlers and keep no reference to them, so these events can never
    /// fire.
    /// </summary>
    public event EventHandler? FrameReady { add { } remove { } }
    public event EventHandler? PlaybackStateChanged { add { } remove { } }
    public event EventHandler? TimelineChanged { add { } remove { } }
    /// <summary>
    /// This is a real event, because Open raises it with the text given at construction.
    /// </summary>
    public event EventHandler<string>? ErrorOccurred;

    public string Reason { get; } = reason;
    public string ActiveProfileName => "None";
    public string ActiveDecodeApi => "None";
    public string ActiveRenderPath => "None";
    public bool IsPlaying => false;
    public TimeSpan Position => TimeSpan.Zero;
    public TimeSpan Duration => TimeSpan.Zero;
    public int VideoWidth => 0;
    public int VideoHeight => 0;
    public double FrameRate => 0;
    /// <summary>
    /// The rate is 1, not 0, so the rate reads as normal speed even though nothing plays.
    /// </summary>
    public double PlaybackRate => 1;
    public long LatestFrameSequence => 0;

    public void Open(Uri source) => ErrorOccurred?.Invoke(this, Reason);
    public void Play() { }
    public void Pause() { }
    public void Stop() { }
    public void Seek(TimeSpan position) { }
    public void SetPlaybackRate(double rate) { }
    public IReadOnlyList<MediaTrackInfo> GetAudioTracks() => [];
    public IReadOnlyList<MediaTrackInfo> GetSubtitleTracks() => [];
    public bool SetAudioTrack(int trackId) => false;
    public bool SetSubtitleTrack(int trackId) => false;
    public void SetVolume(float volume) { }
    public void SetMuted(bool muted) { }
    public void SetLooping(bool looping) { }

    /// <summary>
    /// The result is always false with a default lease, so a caller never owns a lease it must
    /// dispose.
    /// </summary>
    public bool TryAcquireFrame(out MediaFrameLease frame)
    {
        frame = default;
        return false;
    }

    public void Dispose() { }
}
