namespace ObsaNo.Media.Backends;

/// <summary>
/// The contract every native playback backend fulfils; the player control talks only to this.
/// </summary>
internal interface IMediaBackend : IDisposable
{
    event EventHandler? FrameReady;
    event EventHandler? PlaybackStateChanged;
    event EventHandler? TimelineChanged;
    event EventHandler<string>? ErrorOccurred;

    string ActiveProfileName { get; }
    string ActiveDecodeApi { get; }
    string ActiveRenderPath { get; }
    bool IsPlaying { get; }
    TimeSpan Position { get; }
    TimeSpan Duration { get; }
    int VideoWidth { get; }
    int VideoHeight { get; }
    double FrameRate { get; }
    double PlaybackRate { get; }
    long LatestFrameSequence { get; }

    void Open(Uri source);
    void Play();
    void Pause();
    void Stop();
    void Seek(TimeSpan position);
    void SetPlaybackRate(double rate);
    IReadOnlyList<MediaTrackInfo> GetAudioTracks();
    IReadOnlyList<MediaTrackInfo> GetSubtitleTracks();
    bool SetAudioTrack(int trackId);
    bool SetSubtitleTrack(int trackId);
    void SetVolume(float volume);
    void SetMuted(bool muted);
    void SetLooping(bool looping);

    /// <summary>On success the caller owns the lease and disposes it on the same thread.</summary>
    bool TryAcquireFrame(out MediaFrameLease frame);
}
