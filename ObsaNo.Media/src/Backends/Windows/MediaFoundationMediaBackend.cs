/*
 * Puts the Windows player behind the shared IMediaBackend contract, but its constructor always
 * throws, so no instance is ever created. On Windows, MediaBackendFactory catches the exception
 * and falls back to NullMediaBackend with the exception message. The descriptive properties return
 * fixed strings, the track queries return empty lists or false, and every other member throws
 * NotImplementedException.
 */
using System;
using System.Collections.Generic;

namespace ObsaNo.Media.Backends.Windows;

/// <summary>
/// Target for Windows playback. This belongs behind the same stable player
/// contract as AVFoundation; the shell, help and browser layer do not change
/// when this native implementation replaces it.
/// </summary>
internal sealed class MediaFoundationMediaBackend : IMediaBackend
{
    public MediaFoundationMediaBackend()
    {
        // Off Windows this reports the platform as unsupported; on Windows it reaches the second
        // throw, so construction fails either way.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Media Foundation backend is only available on Windows.");
        }

        throw new NotImplementedException("The Windows (Media Foundation) playback backend has not been implemented yet.");
    }

    public event EventHandler? FrameReady;
    public event EventHandler? PlaybackStateChanged;
    public event EventHandler? TimelineChanged;
    public event EventHandler<string>? ErrorOccurred;

    public string ActiveProfileName => "Windows Media Foundation";
    public string ActiveDecodeApi => "Media Foundation Media Engine (hardware decode)";
    public string ActiveRenderPath => "Media Engine TransferVideoFrame -> D3D11 staging BGRA -> Avalonia OpenGL texture";
    public bool IsPlaying => throw new NotImplementedException();
    public TimeSpan Position => throw new NotImplementedException();
    public TimeSpan Duration => throw new NotImplementedException();
    public int VideoWidth => throw new NotImplementedException();
    public int VideoHeight => throw new NotImplementedException();
    public double FrameRate => throw new NotImplementedException();
    public double PlaybackRate => throw new NotImplementedException();
    public long LatestFrameSequence => throw new NotImplementedException();

    public void Open(Uri source) => throw new NotImplementedException();
    public void Play() => throw new NotImplementedException();
    public void Pause() => throw new NotImplementedException();
    public void Stop() => throw new NotImplementedException();
    public void Seek(TimeSpan position) => throw new NotImplementedException();
    public void SetPlaybackRate(double rate) => throw new NotImplementedException();
    /// <summary>
    /// The track members answer without throwing: no tracks are listed and every selection request
    /// returns false.
    /// </summary>
    public IReadOnlyList<MediaTrackInfo> GetAudioTracks() => [];
    public IReadOnlyList<MediaTrackInfo> GetSubtitleTracks() => [];
    public bool SetAudioTrack(int trackId) => false;
    public bool SetSubtitleTrack(int trackId) => false;
    public void SetVolume(float volume) => throw new NotImplementedException();
    public void SetMuted(bool muted) => throw new NotImplementedException();
    public void SetLooping(bool looping) => throw new NotImplementedException();
    public bool TryAcquireFrame(out MediaFrameLease frame) => throw new NotImplementedException();

    /// <summary>
    /// Dispose does nothing, since a constructor that never completes holds no resources.
    /// </summary>
    public void Dispose()
    {
    }
}
