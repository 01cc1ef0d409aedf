/*
 * Plays a media URI through AVFoundation on macOS and exposes each decoded video frame as a BGRA
 * CoreVideo pixel buffer. The public control methods change shared state under _stateGate, while
 * opening runs on a worker task: LocalHlsBridge.PrepareAsync yields the URI to play, and
 * CreatePlayerLocked then builds the AVPlayer, item and video output. A generation counter, bumped
 * on every open and teardown, lets late async work notice that it is stale and drop itself. A
 * background pump thread pulls new pixel buffers every few milliseconds and polls player status
 * every 250 ms to refresh position, duration, buffering, the live timeline, looping and stall
 * reconnects, raising events only after the lock is released. Readers take the current frame
 * through TryAcquireFrame, which guards the buffer with a separate _frameGate.
 */
using ObsaNo.Media.Streaming;

namespace ObsaNo.Media.Backends.Apple;

/// <summary>
/// Hardware-accelerated Apple playback and frame output backed by the OS media
/// stacks. AVFoundation owns VideoToolbox decode, presentation timing, HLS,
/// and audio.
/// </summary>
internal sealed class AvFoundationMediaBackend : IMediaBackend, IDisposable, IMediaBufferingSource, ILiveTimeline
{
    /// <summary>
    /// Raw AVFoundation enum values matched against the integers returned by the status and
    /// timeControlStatus messages: a failed item, and a player that is paused, waiting to play or
    /// playing.
    /// </summary>
    private const long ItemStatusFailed = 2;
    private const long TimeControlStatusPaused = 0;
    private const int TimeControlStatusWaitingToPlay = 1;
    private const int TimeControlStatusPlaying = 2;
    /// <summary>
    /// Reconnect budget. Open, Stop and every successfully pulled frame set it back to zero, so
    /// only consecutive failures without a decoded frame in between use it up.
    /// </summary>
    private const int MaxAutoReconnects = 5;
    /// <summary>
    /// Caps how far past the oldest seekable point the usable live window starts;
    /// TryGetSeekableWindowLocked takes the smaller of this and a quarter of the window's length.
    /// </summary>
    private const double OldestSeekMarginSeconds = 10;

    /// <summary>
    /// Grace period before a live stream whose player reports Paused gets reconnected. The same
    /// delay also comes before a reopen after a failed item or a failed open.
    /// </summary>
    private static readonly TimeSpan StalledReconnectDelay = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Longer grace period for a player stuck in WaitingToPlay after it has already shown frames,
    /// since a short rebuffer is normal there.
    /// </summary>
    private static readonly TimeSpan StuckWaitingReconnectDelay = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Minimum gap between status polls on the pump thread; frames are pulled on every pass
    /// regardless.
    /// </summary>
    private static readonly TimeSpan StatusPollInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Selectors are registered once per process and shared by every instance.
    /// </summary>
    private static readonly nint s_selAlloc = ObjC.Sel("alloc");
    private static readonly nint s_selUrlWithString = ObjC.Sel("URLWithString:");
    private static readonly nint s_selPlayerItemWithUrl = ObjC.Sel("playerItemWithURL:");
    private static readonly nint s_selPlayerWithPlayerItem = ObjC.Sel("playerWithPlayerItem:");
    private static readonly nint s_selNumberWithUnsignedInt = ObjC.Sel("numberWithUnsignedInt:");
    private static readonly nint s_selDictionaryWithObjectForKey = ObjC.Sel("dictionaryWithObject:forKey:");
    private static readonly nint s_selInitWithPixelBufferAttributes = ObjC.Sel("initWithPixelBufferAttributes:");
    private static readonly nint s_selAddOutput = ObjC.Sel("addOutput:");
    private static readonly nint s_selRemoveOutput = ObjC.Sel("removeOutput:");
    private static readonly nint s_selReplaceCurrentItem = ObjC.Sel("replaceCurrentItemWithPlayerItem:");
    private static readonly nint s_selPause = ObjC.Sel("pause");
    private static readonly nint s_selSetRate = ObjC.Sel("setRate:");
    private static readonly nint s_selSetVolume = ObjC.Sel("setVolume:");
    private static readonly nint s_selSetMuted = ObjC.Sel("setMuted:");
    private static readonly nint s_selSeekWithTolerance = ObjC.Sel("seekToTime:toleranceBefore:toleranceAfter:");
    private static readonly nint s_selStatus = ObjC.Sel("status");
    private static readonly nint s_selError = ObjC.Sel("error");
    private static readonly nint s_selLocalizedDescription = ObjC.Sel("localizedDescription");
    private static readonly nint s_selLocalizedFailureReason = ObjC.Sel("localizedFailureReason");
    private static readonly nint s_selCode = ObjC.Sel("code");
    private static readonly nint s_selCurrentTime = ObjC.Sel("currentTime");
    private static readonly nint s_selDuration = ObjC.Sel("duration");
    private static readonly nint s_selTimeControlStatus = ObjC.Sel("timeControlStatus");
    private static readonly nint s_selItemTimeForHostTime = ObjC.Sel("itemTimeForHostTime:");
    private static readonly nint s_selHasNewPixelBuffer = ObjC.Sel("hasNewPixelBufferForItemTime:");
    private static readonly nint s_selCopyPixelBuffer =
        ObjC.Sel("copyPixelBufferForItemTime:itemTimeForDisplay:");

    /// <summary>
    /// Selectors used to read the first and last CMTimeRange from the item's seekableTimeRanges
    /// array.
    /// </summary>
    private static readonly nint s_selSeekableTimeRanges = ObjC.Sel("seekableTimeRanges");
    private static readonly nint s_selCount = ObjC.Sel("count");
    private static readonly nint s_selFirstObject = ObjC.Sel("firstObject");
    private static readonly nint s_selLastObject = ObjC.Sel("lastObject");
    private static readonly nint s_selCMTimeRangeValue = ObjC.Sel("CMTimeRangeValue");

    /// <summary>
    /// Class handles are looked up in the constructor, after the AVFoundation framework has been
    /// loaded.
    /// </summary>
    private readonly nint _clsNSUrl;
    private readonly nint _clsNSNumber;
    private readonly nint _clsNSDictionary;
    private readonly nint _clsAVPlayer;
    private readonly nint _clsAVPlayerItem;
    private readonly nint _clsAVPlayerItemVideoOutput;
    /// <summary>
    /// CoreVideo key that CreatePlayerLocked uses in the output attributes dictionary to ask for
    /// 32-bit BGRA buffers.
    /// </summary>
    private readonly nint _pixelFormatTypeKey;
    private readonly Thread _pumpThread;
    /// <summary>
    /// _stateGate guards the player, item, output, bridge and the open/reconnect fields. _frameGate
    /// guards the current pixel buffer and its size. Where both are taken, _stateGate is entered
    /// first.
    /// </summary>
    private readonly object _stateGate = new();
    private readonly object _frameGate = new();

    /// <summary>
    /// Native handles owned by this instance. The player and item are retained explicitly and the
    /// output comes from alloc/init; TearDownPlayerLocked releases all three and sets them back to
    /// zero.
    /// </summary>
    private nint _player;
    private nint _item;
    private nint _output;
    private LocalHlsBridge? _bridge;
    private CancellationTokenSource? _openCts;
    /// <summary>
    /// Incremented by BeginOpenLocked and TearDownPlayerLocked. Async opens, delayed reconnects and
    /// bridge failure handlers capture it and do nothing once it has moved on.
    /// </summary>
    private int _openGeneration;
    /// <summary>
    /// True while an open or a delayed reconnect is pending without a player, so Play does not
    /// start a second open.
    /// </summary>
    private bool _opening;
    /// <summary>
    /// Ensures a failure is reported only once per open; BeginOpenLocked clears it.
    /// </summary>
    private volatile bool _failureReported;
    /// <summary>
    /// Last timeControlStatus read by the status poll, cached so IsBuffering and stall detection
    /// work without a native call.
    /// </summary>
    private volatile int _timeControlStatus;
    /// <summary>
    /// When the current live stall began; null while playback is flowing.
    /// </summary>
    private DateTime? _stalledSinceUtc;
    private int _autoReconnects;
    /// <summary>
    /// Set by the first pulled frame. Reconnects are refused until it is set, so a source that
    /// never produced a frame fails instead of retrying.
    /// </summary>
    private bool _playedSinceOpen;
    /// <summary>
    /// Estimated seconds behind the live edge, advanced by UpdateLiveTimelineLocked and adjusted by
    /// the live seek methods.
    /// </summary>
    private double _behindLiveSeconds;
    private DateTime _lastLiveAccountingUtc;
    private volatile bool _isLive;
    /// <summary>
    /// Tick copies of the live figures, published with Interlocked so other threads can read them
    /// without taking _stateGate.
    /// </summary>
    private long _behindLiveTicks;
    private long _liveWindowTicks;
    private Uri? _source;
    private volatile bool _wantsPlay;
    private bool _muted;
    private bool _looping;
    /// <summary>
    /// Volume is kept on a 0–100 scale and divided by 100 before it is sent to AVPlayer.
    /// </summary>
    private float _volume = 85f;
    private double _rate = 1;
    private volatile bool _isPlaying;
    private long _positionTicks;
    private long _durationTicks;
    /// <summary>
    /// The current frame, obtained from a copy call and kept with its base address locked read-only
    /// until it is replaced or torn down.
    /// </summary>
    private nint _pixelBuffer;
    private int _frameWidth;
    private int _frameHeight;
    private int _frameStride;
    private long _frameSequence;
    /// <summary>
    /// Exponential moving average of the gap between display times, in seconds; zero means no
    /// sample yet.
    /// </summary>
    private double _averageFrameInterval;
    /// <summary>
    /// Display time of the previous frame; NaN means there is none yet, so the next frame gives no
    /// interval.
    /// </summary>
    private double _lastDisplaySeconds = double.NaN;
    private volatile bool _disposed;

    public event EventHandler? FrameReady;
    public event EventHandler? PlaybackStateChanged;
    public event EventHandler? TimelineChanged;
    public event EventHandler<string>? ErrorOccurred;

    public string ActiveProfileName => "macOS AVFoundation";
    public string ActiveDecodeApi => "AVFoundation / VideoToolbox (hardware decode)";

    public string ActiveRenderPath =>
        "AVPlayerItemVideoOutput BGRA CVPixelBuffer -> Avalonia OpenGL texture (zero-copy handoff)";

    public bool IsPlaying => _isPlaying;
    public bool IsLive => _isLive;
    public TimeSpan BehindLive => TimeSpan.FromTicks(Interlocked.Read(ref _behindLiveTicks));
    public TimeSpan LiveWindow => TimeSpan.FromTicks(Interlocked.Read(ref _liveWindowTicks));

    /// <summary>
    /// Buffering is reported only while playback is wanted and no failure has been reported. In
    /// that state it stays true until a player exists and its last polled status is Playing, so a
    /// wanted but paused player also counts as buffering.
    /// </summary>
    public bool IsBuffering
    {
        get
        {
            if (!_wantsPlay || _failureReported)
            {
                return false;
            }

            return _player == 0 || _timeControlStatus != TimeControlStatusPlaying;
        }
    }
    public TimeSpan Position => TimeSpan.FromTicks(Interlocked.Read(ref _positionTicks));
    public TimeSpan Duration => TimeSpan.FromTicks(Interlocked.Read(ref _durationTicks));
    public int VideoWidth => Volatile.Read(ref _frameWidth);
    public int VideoHeight => Volatile.Read(ref _frameHeight);
    public double FrameRate { get; private set; }
    public double PlaybackRate => _rate;
    public long LatestFrameSequence => Interlocked.Read(ref _frameSequence);

    /// <summary>
    /// Throws on any platform other than macOS. The pump thread starts at once and sleeps in 50 ms
    /// steps until a player output exists.
    /// </summary>
    public AvFoundationMediaBackend()
    {
        if (!OperatingSystem.IsMacOS())
        {
            throw new PlatformNotSupportedException("AVFoundation backend is only available on macOS.");
        }

        AppleFrameworks.EnsureAvFoundationLoaded();

        _clsNSUrl = ObjC.Class("NSURL");
        _clsNSNumber = ObjC.Class("NSNumber");
        _clsNSDictionary = ObjC.Class("NSDictionary");
        _clsAVPlayer = ObjC.Class("AVPlayer");
        _clsAVPlayerItem = ObjC.Class("AVPlayerItem");
        _clsAVPlayerItemVideoOutput = ObjC.Class("AVPlayerItemVideoOutput");
        _pixelFormatTypeKey = AppleFrameworks.CoreVideoConstant("kCVPixelBufferPixelFormatTypeKey");

        _pumpThread = new Thread(PumpLoop)
        {
            IsBackground = true,
            Name = "AVFoundation frame pump"
        };
        _pumpThread.Start();
    }

    /// <summary>
    /// Replaces any current player and starts an async open of the new source without starting
    /// playback. Position, duration, frame size and frame rate are cleared before the change events
    /// are raised outside the lock.
    /// </summary>
    public void Open(Uri source)
    {
        ThrowIfDisposed();
        lock (_stateGate)
        {
            TearDownPlayerLocked();
            _autoReconnects = 0;
            _playedSinceOpen = false;
            _source = source;
            _wantsPlay = false;
            BeginOpenLocked(source);
        }

        ResetTimeline();
        TimelineChanged?.Invoke(this, EventArgs.Empty);
        PlaybackStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// With a player present, a live stream that fell out of its window while paused first jumps to
    /// the live edge, and then the stored rate is applied. With no player and no open in flight, as
    /// after Stop or a failure, the source is opened again, and CreatePlayerLocked starts playback
    /// because _wantsPlay is already set.
    /// </summary>
    public void Play()
    {
        ThrowIfDisposed();
        bool hasSource;
        lock (_stateGate)
        {
            hasSource = _source is not null;
            if (hasSource)
            {
                _wantsPlay = true;
                _isPlaying = true;
                if (_player != 0)
                {
                    SeekToLiveEdgeIfPausedPositionExpiredLocked();
                    ObjC.SendVoid(_player, s_selSetRate, (float)_rate);
                }
                else if (!_opening)
                {
                    BeginOpenLocked(_source!);
                }
            }
        }

        if (!hasSource)
        {
            ErrorOccurred?.Invoke(this, "No source loaded.");
            return;
        }

        PlaybackStateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Pause()
    {
        ThrowIfDisposed();
        lock (_stateGate)
        {
            _wantsPlay = false;
            _isPlaying = false;
            if (_player != 0)
            {
                // Pause, not rate 0, so AVPlayer.timeControlStatus reports
                // Paused rather than WaitingToPlay (which reads as buffering).
                ObjC.SendVoid(_player, s_selPause);
            }
        }
        PlaybackStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The source is kept, so a later Play reopens it from the start.
    /// </summary>
    public void Stop()
    {
        ThrowIfDisposed();
        lock (_stateGate)
        {
            _wantsPlay = false;
            _autoReconnects = 0;
            TearDownPlayerLocked();
        }
        ResetTimeline();
        TimelineChanged?.Invoke(this, EventArgs.Empty);
        PlaybackStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Zero tolerances ask for an exact seek. The new position is published right away and replaced
    /// by the next status poll.
    /// </summary>
    public void Seek(TimeSpan position)
    {
        ThrowIfDisposed();
        lock (_stateGate)
        {
            if (_player == 0)
            {
                return;
            }

            using var scope = ObjC.AutoreleasePool.Push();
            ObjC.SendVoid(
                _player,
                s_selSeekWithTolerance,
                CMTime.FromSeconds(position.TotalSeconds),
                CMTime.Zero,
                CMTime.Zero);
        }

        Interlocked.Exchange(ref _positionTicks, position.Ticks);
        TimelineChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only acts for a live stream with a usable seekable window. It jumps to the last range's end
    /// and clears the behind-live estimate.
    /// </summary>
    public void SeekToLive()
    {
        ThrowIfDisposed();
        lock (_stateGate)
        {
            if (_player == 0 || !_isLive || !TryGetSeekableWindowLocked(out _, out double liveEdge))
            {
                return;
            }

            ObjC.SendVoid(_player, s_selSeekWithTolerance, CMTime.FromSeconds(liveEdge),
                CMTime.Zero, CMTime.Zero);
            _behindLiveSeconds = 0;
            PublishLiveTimelineLocked(ObjC.SendCMTime(_item, s_selCurrentTime).Seconds);
        }

        TimelineChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Moves by the difference between the current and the requested distance behind live, clamped
    /// to the usable window. Example: current 100 s, _behindLiveSeconds 20, request 5 s gives a
    /// target of 115. With a live edge of 120 the estimate becomes 20 − 15 = 5. A target that
    /// reaches the edge sets it to 0.
    /// </summary>
    public void SeekBehindLive(TimeSpan behindLive)
    {
        ThrowIfDisposed();
        lock (_stateGate)
        {
            if (_player == 0 || !_isLive || !TryGetSeekableWindowLocked(out double windowStart, out double liveEdge))
            {
                return;
            }

            using var scope = ObjC.AutoreleasePool.Push();
            double current = ObjC.SendCMTime(_item, s_selCurrentTime).Seconds;
            if (!double.IsFinite(current))
            {
                return;
            }

            double target = Math.Clamp(current + (_behindLiveSeconds - Math.Max(0, behindLive.TotalSeconds)),
                windowStart, liveEdge);
            ObjC.SendVoid(_player, s_selSeekWithTolerance, CMTime.FromSeconds(target), CMTime.Zero, CMTime.Zero);
            _behindLiveSeconds = target >= liveEdge
                ? 0
                : Math.Max(0, _behindLiveSeconds - (target - current));
            PublishLiveTimelineLocked(target);
        }

        TimelineChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetPlaybackRate(double rate)
    {
        ThrowIfDisposed();
        lock (_stateGate)
        {
            // Rates are clamped to 0.1–16, so 0 or a negative value becomes 0.1. The rate is only
            // sent to the player while playback is wanted.
            _rate = Math.Clamp(rate, 0.1, 16.0);
            if (_player != 0 && _wantsPlay)
            {
                ObjC.SendVoid(_player, s_selSetRate, (float)_rate);
            }
        }
        PlaybackStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Track listing and selection are not supported here: the lists are empty and selection always
    /// returns false.
    /// </summary>
    public IReadOnlyList<MediaTrackInfo> GetAudioTracks() => [];
    public IReadOnlyList<MediaTrackInfo> GetSubtitleTracks() => [];
    public bool SetAudioTrack(int trackId) => false;
    public bool SetSubtitleTrack(int trackId) => false;

    public void SetVolume(float volume)
    {
        ThrowIfDisposed();
        lock (_stateGate)
        {
            _volume = Math.Clamp(volume, 0f, 100f);
            if (_player != 0)
            {
                ObjC.SendVoid(_player, s_selSetVolume, _volume / 100f);
            }
        }
    }

    public void SetMuted(bool muted)
    {
        ThrowIfDisposed();
        lock (_stateGate)
        {
            _muted = muted;
            if (_player != 0)
            {
                ObjC.SendVoid(_player, s_selSetMuted, muted);
            }
        }
    }

    /// <summary>
    /// Read by PollStatusLocked when the end of a finite item is reached.
    /// </summary>
    public void SetLooping(bool looping)
    {
        _looping = looping;
    }

    /// <summary>
    /// The first _disposed check avoids blocking on the gate after disposal. On success the method
    /// returns with _frameGate still entered and passes the gate to the lease. Until the gate is
    /// exited, the pump and teardown cannot replace or release the buffer, because they take the
    /// same gate.
    /// </summary>
    public bool TryAcquireFrame(out MediaFrameLease frame)
    {
        frame = default;
        if (_disposed)
        {
            return false;
        }

        Monitor.Enter(_frameGate);
        if (_disposed || _pixelBuffer == 0 || _frameWidth <= 0 || _frameHeight <= 0)
        {
            Monitor.Exit(_frameGate);
            return false;
        }

        frame = new MediaFrameLease(
            _frameGate,
            CoreVideo.CVPixelBufferGetBaseAddress(_pixelBuffer),
            _frameWidth,
            _frameHeight,
            _frameStride,
            MediaFramePixelFormat.Bgra32,
            LatestFrameSequence);
        return true;
    }

    /// <summary>
    /// Setting _disposed ends the pump loop. The join waits at most two seconds before the player
    /// is torn down under the lock.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _pumpThread.Join(TimeSpan.FromSeconds(2));

        lock (_stateGate)
        {
            TearDownPlayerLocked();
        }
    }

    /// <summary>
    /// Each call starts a new generation with its own cancellation source. A result that arrives
    /// after another open or teardown disposes its bridge and is dropped. Cancellation of this
    /// open's own token is ignored. Other errors, including an NSURL rejection thrown by
    /// CreatePlayerLocked, try a reconnect only if this generation is still current; otherwise they
    /// are reported as a failure.
    /// </summary>
    private void BeginOpenLocked(Uri source)
    {
        int generation = ++_openGeneration;
        var cts = _openCts = new CancellationTokenSource();
        _opening = true;
        _failureReported = false;

        _ = Task.Run(async () =>
        {
            try
            {
                var (playbackUri, bridge) = await LocalHlsBridge.PrepareAsync(source, cts.Token)
                    .ConfigureAwait(false);

                lock (_stateGate)
                {
                    if (generation != _openGeneration || _disposed)
                    {
                        bridge?.Dispose();
                        return;
                    }

                    _opening = false;
                    _bridge = bridge;
                    if (bridge is not null)
                    {
                        // The handler captures this generation, so a bridge failure after a later
                        // open or teardown is ignored by ReportFailure.
                        bridge.Failed += reason => ReportFailure(generation, reason);
                    }

                    CreatePlayerLocked(playbackUri);
                }
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                bool recovered;
                lock (_stateGate)
                {
                    // Reconnect is only attempted for the current generation. TryReconnectLocked
                    // also requires wanted playback, a frame seen since opening and budget left.
                    recovered = generation == _openGeneration
                        && TryReconnectLocked(StalledReconnectDelay);
                }

                if (recovered)
                {
                    PlaybackStateChanged?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    ReportFailure(generation, "Unable to open stream: " + ex.Message);
                }
            }
        });
    }

    // Tears the player down and reopens the original source after the given
    // delay. Returns false when playback is not wanted, nothing has played
    // since opening, or the reconnect attempts are spent. Callers own the lock.
    private bool TryReconnectLocked(TimeSpan delay)
    {
        if (!_wantsPlay || !_playedSinceOpen || _source is null
            || _autoReconnects >= MaxAutoReconnects)
        {
            return false;
        }
        _autoReconnects++;

        Uri source = _source;
        // Teardown clears _isPlaying and _opening and bumps the generation, so they are set again
        // afterwards. The generation is captured after the bump, which lets a later Open, Stop or
        // teardown cancel the delayed reopen.
        TearDownPlayerLocked();
        _isPlaying = true;
        _opening = true;

        int generation = _openGeneration;
        _ = Task.Delay(delay).ContinueWith(_ =>
        {
            lock (_stateGate)
            {
                if (generation != _openGeneration || _disposed)
                {
                    return;
                }

                // Playback was paused during the delay: no reopen, and the pending-open flag is
                // cleared so a later Play can open the source itself.
                if (!_wantsPlay)
                {
                    _opening = false;
                    return;
                }

                BeginOpenLocked(source);
            }
        }, TaskScheduler.Default);
        return true;
    }

    /// <summary>
    /// The autorelease pool drains the autoreleased URL, number and dictionary. The item and player
    /// are retained explicitly to outlive it. Setting the cached status to WaitingToPlay makes
    /// IsBuffering true until the first poll reads the real status.
    /// </summary>
    private void CreatePlayerLocked(Uri playbackUri)
    {
        using var scope = ObjC.AutoreleasePool.Push();

        nint url = ObjC.Send(_clsNSUrl, s_selUrlWithString, ObjC.NSString(playbackUri.AbsoluteUri));
        if (url == 0)
        {
            throw new InvalidOperationException("Stream URL was rejected by NSURL.");
        }

        _item = ObjC.Retain(ObjC.Send(_clsAVPlayerItem, s_selPlayerItemWithUrl, url));

        nint bgraType = ObjC.SendUInt32(_clsNSNumber, s_selNumberWithUnsignedInt, CoreVideo.kCVPixelFormatType_32BGRA);
        nint attrs = ObjC.Send(_clsNSDictionary, s_selDictionaryWithObjectForKey, bgraType, _pixelFormatTypeKey);
        _output = ObjC.Send(ObjC.Send(_clsAVPlayerItemVideoOutput, s_selAlloc), s_selInitWithPixelBufferAttributes, attrs);
        ObjC.SendVoid(_item, s_selAddOutput, _output);

        _player = ObjC.Retain(ObjC.Send(_clsAVPlayer, s_selPlayerWithPlayerItem, _item));
        ObjC.SendVoid(_player, s_selSetVolume, _volume / 100f);
        ObjC.SendVoid(_player, s_selSetMuted, _muted);
        _timeControlStatus = TimeControlStatusWaitingToPlay;

        // Playback starts only if Play was called while the open was pending; otherwise the player
        // stays idle.
        if (_wantsPlay)
        {
            ObjC.SendVoid(_player, s_selSetRate, (float)_rate);
        }
    }

    /// <summary>
    /// Bumping the generation and cancelling the prepare token make any pending open, reconnect or
    /// bridge failure from the old player do nothing. The player is paused and detached from its
    /// item before release, and the output is removed from the item before both are released.
    /// </summary>
    private void TearDownPlayerLocked()
    {
        _timeControlStatus = (int)TimeControlStatusPaused;
        _stalledSinceUtc = null;
        _behindLiveSeconds = 0;
        _isLive = false;
        Interlocked.Exchange(ref _behindLiveTicks, 0);
        Interlocked.Exchange(ref _liveWindowTicks, 0);
        _openGeneration++;
        _opening = false;
        _isPlaying = false;

        _openCts?.Cancel();
        _openCts?.Dispose();
        _openCts = null;

        using (ObjC.AutoreleasePool.Push())
        {
            if (_player != 0)
            {
                ObjC.SendVoid(_player, s_selPause);
                ObjC.SendVoid(_player, s_selReplaceCurrentItem, nint.Zero);
                ObjC.Release(_player);
                _player = 0;
            }

            if (_item != 0 && _output != 0)
            {
                ObjC.SendVoid(_item, s_selRemoveOutput, _output);
            }

            ObjC.Release(_item);
            ObjC.Release(_output);
            _item = 0;
            _output = 0;
        }

        _bridge?.Dispose();
        _bridge = null;

        // The buffer is released under _frameGate, so it cannot be unlocked and freed while a
        // frame lease holds the gate.
        lock (_frameGate)
        {
            ReleasePixelBuffer(_pixelBuffer);
            _pixelBuffer = 0;
            _lastDisplaySeconds = double.NaN;
            _averageFrameInterval = 0;
        }
    }

    /// <summary>
    /// Only applies to items without a numeric duration, that is live streams. If the paused
    /// position now lies before the usable window start because older content expired, playback
    /// resumes at the live edge instead.
    /// </summary>
    private void SeekToLiveEdgeIfPausedPositionExpiredLocked()
    {
        if (ObjC.SendCMTime(_item, s_selDuration).IsNumeric
            || !TryGetSeekableWindowLocked(out double windowStart, out double liveEdge))
        {
            return;
        }

        double current = ObjC.SendCMTime(_item, s_selCurrentTime).Seconds;
        if (!double.IsFinite(current) || current >= windowStart)
        {
            return;
        }

        ObjC.SendVoid(
            _player,
            s_selSeekWithTolerance,
            CMTime.FromSeconds(liveEdge),
            CMTime.Zero,
            CMTime.Zero);
        _behindLiveSeconds = 0;
    }

    /// <summary>
    /// Uses the start of the first seekable range and the end of the last one. The start is pushed
    /// forward by min(10 s, a quarter of the span). Example: ranges from 0 to 60 give a window
    /// start of 10; a span of 20 gives 5. Returns false with no ranges or non-finite bounds.
    /// </summary>
    private bool TryGetSeekableWindowLocked(out double windowStart, out double liveEdge)
    {
        windowStart = liveEdge = double.NaN;
        using var scope = ObjC.AutoreleasePool.Push();
        nint ranges = ObjC.Send(_item, s_selSeekableTimeRanges);
        if (ranges == 0 || ObjC.SendInt64(ranges, s_selCount) == 0)
        {
            return false;
        }

        CMTimeRange first = ObjC.SendCMTimeRange(ObjC.Send(ranges, s_selFirstObject), s_selCMTimeRangeValue);
        double start = first.Start.Seconds;
        CMTimeRange last = ObjC.SendCMTimeRange(ObjC.Send(ranges, s_selLastObject), s_selCMTimeRangeValue);
        liveEdge = last.EndSeconds;
        windowStart = start + Math.Min(OldestSeekMarginSeconds, (liveEdge - start) * 0.25);
        return double.IsFinite(windowStart) && double.IsFinite(liveEdge);
    }

    /// <summary>
    /// On each poll the lag grows by elapsed × (1 − rate) while Playing and by the full elapsed
    /// time otherwise, floored at zero. Example: 3 s paused adds 3 s. 2 s playing at 1.5× removes 1
    /// s. Lag stays zero until a frame has been shown.
    /// </summary>
    private void UpdateLiveTimelineLocked(double position, bool isLive)
    {
        DateTime now = DateTime.UtcNow;
        double elapsedSeconds = (now - _lastLiveAccountingUtc).TotalSeconds;
        _lastLiveAccountingUtc = now;

        // Only an item that is ready to play counts as live.
        _isLive = isLive && ObjC.SendInt64(_item, s_selStatus) == 1;
        if (!_isLive || !_playedSinceOpen)
        {
            _behindLiveSeconds = 0;
        }
        else
        {
            double consumedPlaybackSeconds = _timeControlStatus == TimeControlStatusPlaying ? _rate : 0;
            _behindLiveSeconds = Math.Max(0, _behindLiveSeconds
                + elapsedSeconds * (1 - consumedPlaybackSeconds));
        }

        PublishLiveTimelineLocked(position);
    }

    /// <summary>
    /// LiveWindow is the lag plus how far the position lies past the window start, never less than
    /// the lag. Both published values are zero when the stream is not live.
    /// </summary>
    private void PublishLiveTimelineLocked(double position)
    {
        double assetWindowForPosition = _behindLiveSeconds;
        if (_isLive && double.IsFinite(position) && TryGetSeekableWindowLocked(out double windowStart, out _))
        {
            assetWindowForPosition = Math.Max(_behindLiveSeconds, _behindLiveSeconds + (position - windowStart));
        }

        Interlocked.Exchange(ref _behindLiveTicks, _isLive
            ? TimeSpan.FromSeconds(_behindLiveSeconds).Ticks
            : 0);
        Interlocked.Exchange(ref _liveWindowTicks, _isLive
            ? TimeSpan.FromSeconds(assetWindowForPosition).Ticks
            : 0);
    }

    /// <summary>
    /// Each pass pulls a frame and, at most every 250 ms, polls status, all under _stateGate. The
    /// results are collected into flags, and the events are raised after the lock is released, so
    /// handlers do not run while holding it. Every status poll reports a timeline change.
    /// </summary>
    private void PumpLoop()
    {
        DateTime nextStatusPoll = DateTime.MinValue;
        while (!_disposed)
        {
            bool frameReady = false;
            bool timelineChanged = false;
            bool stateChanged = false;
            string? failure = null;
            bool hadOutput;

            try
            {
                using var scope = ObjC.AutoreleasePool.Push();
                lock (_stateGate)
                {
                    hadOutput = _output != 0;
                    if (hadOutput)
                    {
                        frameReady = PullFrameLocked();

                        // Status is observable state, not a reader callback, so
                        // poll it at a cheap fixed rate rather than every frame.
                        if (DateTime.UtcNow - nextStatusPoll >= StatusPollInterval)
                        {
                            nextStatusPoll = DateTime.UtcNow;
                            PollStatusLocked(ref stateChanged, ref failure);
                            timelineChanged = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                hadOutput = false;
                failure = "AVFoundation pump error: " + ex.Message;
            }

            if (frameReady)
            {
                FrameReady?.Invoke(this, EventArgs.Empty);
            }
            if (timelineChanged)
            {
                TimelineChanged?.Invoke(this, EventArgs.Empty);
            }
            if (stateChanged)
            {
                PlaybackStateChanged?.Invoke(this, EventArgs.Empty);
            }
            if (failure is not null)
            {
                ErrorOccurred?.Invoke(this, failure);
            }

            Thread.Sleep(hadOutput ? 2 : 50);
        }
    }

    /// <summary>
    /// Maps the current host clock to item time and only copies a buffer when the output has a new
    /// one for that time. The copied buffer is owned here, and its base address stays locked
    /// read-only for as long as it is the current frame.
    /// </summary>
    private unsafe bool PullFrameLocked()
    {
        double hostNow = QuartzCore.CACurrentMediaTime();
        CMTime itemTime = ObjC.SendCMTime(_output, s_selItemTimeForHostTime, hostNow);
        if (!ObjC.SendBool(_output, s_selHasNewPixelBuffer, itemTime))
        {
            return false;
        }

        CMTime displayTime;
        nint pixelBuffer = ObjC.Send(
            _output,
            s_selCopyPixelBuffer,
            itemTime,
            &displayTime);
        if (pixelBuffer == 0)
        {
            return false;
        }

        CoreVideo.CVPixelBufferLockBaseAddress(pixelBuffer, CoreVideo.kCVPixelBufferLock_ReadOnly);
        int width = (int)CoreVideo.CVPixelBufferGetWidth(pixelBuffer);
        int height = (int)CoreVideo.CVPixelBufferGetHeight(pixelBuffer);
        int stride = (int)CoreVideo.CVPixelBufferGetBytesPerRow(pixelBuffer);

        // The swap happens under _frameGate so a reader never sees a buffer together with another
        // frame's size. The old buffer is released after the gate is left, and only then is the
        // sequence number incremented.
        nint toRelease;
        lock (_frameGate)
        {
            toRelease = _pixelBuffer;
            _pixelBuffer = pixelBuffer;
            _frameWidth = width;
            _frameHeight = height;
            _frameStride = stride;
            UpdateFrameRate(displayTime);
        }

        ReleasePixelBuffer(toRelease);
        Interlocked.Increment(ref _frameSequence);

        // A decoded frame means the stream is flowing again, so the reconnect
        // budget starts over.
        _autoReconnects = 0;
        _playedSinceOpen = true;
        return true;
    }

    /// <summary>
    /// Gaps of 1 ms or less, or 0.5 s or more, such as duplicates, seeks or stalls, are skipped but
    /// still become the new reference time. Example: average 0.040, new gap 0.0333 gives 0.95×0.040
    /// + 0.05×0.0333 ≈ 0.03967, a rate of 25.21.
    /// </summary>
    private void UpdateFrameRate(CMTime displayTime)
    {
        double seconds = displayTime.Seconds;
        if (!double.IsNaN(seconds) && !double.IsNaN(_lastDisplaySeconds))
        {
            double delta = seconds - _lastDisplaySeconds;
            if (delta > 0.001 && delta < 0.5)
            {
                _averageFrameInterval = _averageFrameInterval <= 0
                    ? delta
                    : _averageFrameInterval * 0.95 + delta * 0.05;
                FrameRate = Math.Round(1.0 / _averageFrameInterval, 2);
            }
        }

        _lastDisplaySeconds = seconds;
    }

    /// <summary>
    /// A failed item either schedules a reconnect or reports its error once and stops wanted
    /// playback. For other items the poll refreshes the cached status, position and duration, then
    /// the live timeline, then stall recovery, then end-of-item handling.
    /// </summary>
    private void PollStatusLocked(ref bool stateChanged, ref string? failure)
    {
        if (ObjC.SendInt64(_item, s_selStatus) == ItemStatusFailed)
        {
            // A failed item is rebuilt from the source while reconnect
            // attempts remain; otherwise the failure is reported once.
            if (TryReconnectLocked(StalledReconnectDelay))
            {
                stateChanged = true;
            }
            else if (!_failureReported)
            {
                _failureReported = true;
                failure = DescribeError(ObjC.Send(_item, s_selError));
                _wantsPlay = false;
                _isPlaying = false;
                stateChanged = true;
            }
            return;
        }

        // IsBuffering is compared before and after the status refresh, so a state event is raised
        // only on a change.
        bool wasBuffering = IsBuffering;
        _timeControlStatus = (int)ObjC.SendInt64(_player, s_selTimeControlStatus);
        if (IsBuffering != wasBuffering)
        {
            stateChanged = true;
        }

        double position = ObjC.SendCMTime(_item, s_selCurrentTime).Seconds;
        double duration = ObjC.SendCMTime(_item, s_selDuration).Seconds;
        // A non-finite or non-positive position or duration is published as zero. A duration like
        // that also marks the stream as live for the timeline and stall checks.
        Interlocked.Exchange(
            ref _positionTicks,
            double.IsFinite(position) && position > 0 ? TimeSpan.FromSeconds(position).Ticks : 0);
        Interlocked.Exchange(
            ref _durationTicks,
            double.IsFinite(duration) && duration > 0 ? TimeSpan.FromSeconds(duration).Ticks : 0);

        UpdateLiveTimelineLocked(position, !double.IsFinite(duration) || duration <= 0);

        if (RecoverStalledLiveStreamLocked(!double.IsFinite(duration) || duration <= 0, ref failure))
        {
            stateChanged = true;
            return;
        }

        // End is detected within 50 ms of the duration, and only once the player has stopped on
        // its own while playback is still wanted. Looping seeks to zero and reapplies the rate;
        // otherwise playback is marked finished.
        if (_wantsPlay && double.IsFinite(duration) && duration > 0
            && position >= duration - 0.05
            && ObjC.SendInt64(_player, s_selTimeControlStatus) == TimeControlStatusPaused)
        {
            if (_looping)
            {
                ObjC.SendVoid(_player, s_selSeekWithTolerance, CMTime.Zero, CMTime.Zero, CMTime.Zero);
                ObjC.SendVoid(_player, s_selSetRate, (float)_rate);
            }
            else
            {
                _wantsPlay = false;
                _isPlaying = false;
                stateChanged = true;
            }
        }
    }

    /// <summary>
    /// Counts as stalled when Paused while playback is wanted, or when WaitingToPlay after frames
    /// have been shown. After the grace period, 3 s or 10 s, it reconnects with no further delay.
    /// Once no reconnect is possible it reports the failure and stops wanted playback. Returns true
    /// whenever either happens.
    /// </summary>
    private bool RecoverStalledLiveStreamLocked(bool isLive, ref string? failure)
    {
        bool stalledNow = _timeControlStatus == TimeControlStatusPaused
            || (_timeControlStatus == TimeControlStatusWaitingToPlay && _playedSinceOpen);
        if (!_wantsPlay || !isLive || !stalledNow)
        {
            _stalledSinceUtc = null;
            return false;
        }

        DateTime stalledSinceUtc = _stalledSinceUtc ??= DateTime.UtcNow;
        TimeSpan grace = _timeControlStatus == TimeControlStatusPaused
            ? StalledReconnectDelay
            : StuckWaitingReconnectDelay;
        if (DateTime.UtcNow - stalledSinceUtc < grace)
        {
            return false;
        }

        if (TryReconnectLocked(TimeSpan.Zero))
        {
            return true;
        }

        _failureReported = true;
        _wantsPlay = false;
        _isPlaying = false;
        failure = $"The stream stopped and could not be resumed after {MaxAutoReconnects} reconnect attempts.";
        return true;
    }

    /// <summary>
    /// Ignored for a stale generation, after disposal or when a failure is already reported. The
    /// events are raised outside the lock.
    /// </summary>
    private void ReportFailure(int generation, string message)
    {
        lock (_stateGate)
        {
            if (generation != _openGeneration || _disposed || _failureReported)
            {
                return;
            }

            _failureReported = true;
            _opening = false;
            _wantsPlay = false;
            _isPlaying = false;
        }

        ErrorOccurred?.Invoke(this, message);
        PlaybackStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Clears position, duration, frame size and frame rate. The frame sequence is not reset, so it
    /// keeps increasing across opens.
    /// </summary>
    private void ResetTimeline()
    {
        Interlocked.Exchange(ref _positionTicks, 0);
        Interlocked.Exchange(ref _durationTicks, 0);
        Volatile.Write(ref _frameWidth, 0);
        Volatile.Write(ref _frameHeight, 0);
        FrameRate = 0;
    }

    /// <summary>
    /// A missing error object gives a generic message. Otherwise the code and localized description
    /// are combined, with the failure reason appended only when it is not blank.
    /// </summary>
    private static string DescribeError(nint error)
    {
        if (error == 0)
        {
            return "AVFoundation could not play this stream.";
        }

        string description = ObjC.ToManagedString(ObjC.Send(error, s_selLocalizedDescription));
        string reason = ObjC.ToManagedString(ObjC.Send(error, s_selLocalizedFailureReason));
        long code = ObjC.SendInt64(error, s_selCode);
        return $"AVFoundation playback failed ({code}): {description}{(string.IsNullOrWhiteSpace(reason) ? string.Empty : " " + reason)}";
    }

    /// <summary>
    /// Undoes the read-only lock taken in PullFrameLocked, then gives up the ownership obtained
    /// from the copy call. A zero handle is ignored.
    /// </summary>
    private static void ReleasePixelBuffer(nint pixelBuffer)
    {
        if (pixelBuffer == 0)
        {
            return;
        }

        CoreVideo.CVPixelBufferUnlockBaseAddress(pixelBuffer, CoreVideo.kCVPixelBufferLock_ReadOnly);
        CoreVideo.CVPixelBufferRelease(pixelBuffer);
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
