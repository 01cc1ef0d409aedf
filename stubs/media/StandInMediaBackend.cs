/*
 * STAND-IN for the native playback device on Linux, where neither AVFoundation nor Media
 * Foundation exists. It decodes nothing: it opens the URL it is given, reads the stream's real
 * video height with the project's StreamResolutionProbe, keeps play/pause/stop/position state with
 * its events, and hands out blank Bgra32 frames of that size. Compiled into ObsaNo.Media from
 * stubs/ and reached only through MediaBackendFactory's unsupported-platform branch.
 */
using System.Runtime.InteropServices;
using ObsaNo.Media.Streaming;

namespace ObsaNo.Media.Backends;

internal sealed class StandInMediaBackend : IMediaBackend
{
    private static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(40);

    private readonly object _frameGate = new();
    private readonly Timer _clock;
    private CancellationTokenSource? _openCts;
    private nint _frame;
    private int _width, _height;
    private long _sequence;
    private bool _playing;
    private TimeSpan _position;

    public StandInMediaBackend() => _clock = new Timer(_ => Tick());

    public event EventHandler? FrameReady;
    public event EventHandler? PlaybackStateChanged;
    public event EventHandler? TimelineChanged;
    public event EventHandler<string>? ErrorOccurred;

    public string ActiveProfileName => "Stand-in";
    public string ActiveDecodeApi => "None";
    public string ActiveRenderPath => "Blank frames";
    public bool IsPlaying => _playing;
    public TimeSpan Position => _position;
    public TimeSpan Duration => TimeSpan.Zero;
    public int VideoWidth => _width;
    public int VideoHeight => _height;
    public double FrameRate => 1 / FrameInterval.TotalSeconds;
    public double PlaybackRate => 1;
    public long LatestFrameSequence => Interlocked.Read(ref _sequence);

    public void Open(Uri source)
    {
        Stop();
        var cts = _openCts = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                int? height = await StreamResolutionProbe.ProbeVideoHeightAsync(source, cts.Token).ConfigureAwait(false);
                if (cts.IsCancellationRequested) return;
                if (height is not > 0)
                {
                    ErrorOccurred?.Invoke(this, "The stream declares no video height.");
                    return;
                }
                lock (_frameGate)
                {
                    Marshal.FreeHGlobal(_frame);
                    _height = height.Value;
                    _width = (_height * 16 / 9 + 1) & ~1;
                    int size = _width * _height * 4;
                    _frame = Marshal.AllocHGlobal(size);
                    var black = new byte[size];
                    for (int i = 3; i < size; i += 4) black[i] = 0xFF; // opaque black
                    Marshal.Copy(black, 0, _frame, size);
                }
                Play();
            }
            catch (Exception ex) when (!cts.IsCancellationRequested)
            {
                ErrorOccurred?.Invoke(this, ex.Message);
            }
            catch (Exception)
            {
            }
        });
    }

    public void Play()
    {
        if (_frame == 0 || _playing) return;
        _playing = true;
        _clock.Change(TimeSpan.Zero, FrameInterval);
        PlaybackStateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Pause()
    {
        if (!_playing) return;
        _playing = false;
        _clock.Change(Timeout.Infinite, Timeout.Infinite);
        PlaybackStateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Stop()
    {
        _openCts?.Cancel();
        Pause();
        _position = TimeSpan.Zero;
        TimelineChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Seek(TimeSpan position)
    {
        _position = position < TimeSpan.Zero ? TimeSpan.Zero : position;
        TimelineChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Tick()
    {
        if (!_playing) return;
        _position += FrameInterval;
        Interlocked.Increment(ref _sequence);
        TimelineChanged?.Invoke(this, EventArgs.Empty);
        FrameReady?.Invoke(this, EventArgs.Empty);
    }

    public void SetPlaybackRate(double rate) { }
    public IReadOnlyList<MediaTrackInfo> GetAudioTracks() => [];
    public IReadOnlyList<MediaTrackInfo> GetSubtitleTracks() => [];
    public bool SetAudioTrack(int trackId) => false;
    public bool SetSubtitleTrack(int trackId) => false;
    public void SetVolume(float volume) { }
    public void SetMuted(bool muted) { }
    public void SetLooping(bool looping) { }

    public bool TryAcquireFrame(out MediaFrameLease frame)
    {
        Monitor.Enter(_frameGate);
        if (_frame == 0)
        {
            Monitor.Exit(_frameGate);
            frame = default;
            return false;
        }
        frame = new MediaFrameLease(_frameGate, _frame, _width, _height, _width * 4,
            MediaFramePixelFormat.Bgra32, LatestFrameSequence);
        return true;
    }

    public void Dispose()
    {
        Stop();
        _clock.Dispose();
        lock (_frameGate)
        {
            Marshal.FreeHGlobal(_frame);
            _frame = 0;
        }
    }
}
