using ObsaNo.Media.Streaming.Mpeg;

namespace ObsaNo.Media.Streaming.Fmp4;

/// <summary>HEVC TS demux → ISO-BMFF fragments.</summary>
internal sealed class HevcFmp4Segmenter : ILiveSegmenter
{
    private const long TimestampWrap = 1L << 33;

    /// <summary>CMAF-style segment cut point after which a keyframe may be expected. 2 s.</summary>
    private const int TargetSegmentTicks = 90000 * 2;

    /// <summary>If the keyframe does not arrive within this window, the segment is cut without one — otherwise it would grow forever. 6 s.</summary>
    private const int ForceCutTicks = 90000 * 6;

    /// <summary>A jump in the video DTS larger than this is treated as a timeline discontinuity.</summary>
    private const int MaxPlausibleJumpTicks = 90000 * 30;

    /// <summary>Without this much video the stream clearly has no audio (or it came in after the init segment was made).</summary>
    private const int MaxVideoSamplesWithoutAudio = 150;

    private readonly SegmentStore _store;
    private readonly TsDemuxer _demuxer = new();

    // From the PMT, or null if absent.
    private ElementaryStream? _videoStream;
    private ElementaryStream? _audioStream;
    private AudioFrameParser? _audioParser;

    // Last config seen — needed for every init segment, including after a discontinuity.
    private byte[]? _vps, _sps, _pps;
    private Hevc.SpsInfo? _spsInfo;

    // State of the init segment actually in use.
    private int _initId = -1;
    private byte[]? _initSps;
    private bool _initHasAudio;
    private int _videoSamplesWithoutAudio;

    private readonly TimestampUnwrapper _videoClock = new();
    private readonly TimestampUnwrapper _audioClock = new();

    // A timeline discontinuity (splice/failover) does NOT need a new init segment by itself — as
    // long as the codec config is the same. What it does need is: fresh clock references (the
    // source clock's base changes), a new fragment origin (otherwise the new fragment is negative
    // relative to the old one), and dropping the audio pending from the other segment.
    private long _lastVideoDts = long.MinValue;

    // Fragment in progress — unwrapped DTS values, rebased onto the origin when the fragment is emitted.
    private readonly List<(long Dts, long Cto, byte[] Data, bool Keyframe)> _pendingVideo = [];
    private readonly List<(long Dts, AudioFrame Frame)> _pendingAudio = [];

    // Everything below is in the fragment's time base, so the same number inside two different
    // init segments adds up to the same thing on the client.
    private long? _origin;
    private long _timelineEnd;
    private long? _audioNextTime;
    private bool _pendingDiscontinuity;
    private int _fragmentSequence = 1;

    public HevcFmp4Segmenter(SegmentStore store)
    {
        _store = store;
        _demuxer.ProgramChanged += OnProgramChanged;
        _demuxer.Pes += OnPes;
    }

    public void Write(ReadOnlySpan<byte> data) => _demuxer.Write(data);

    public void BeginDiscontinuity()
    {
        // A whole new MPEG-TS is mounted, with its own PCR and PTS/DTS. The demuxer, the audio
        // parser and both clocks are reset, and whatever is pending from the old stream is dropped.
        _demuxer.Reset();
        _audioParser?.Reset();
        _pendingVideo.Clear();
        _pendingAudio.Clear();
        _videoClock.Reset();
        _audioClock.Reset();
        _origin = null;
        _audioNextTime = null;
        _lastVideoDts = long.MinValue;
        _pendingDiscontinuity = true;
    }

    private void OnProgramChanged(IReadOnlyList<ElementaryStream> streams)
    {
        var video = streams.FirstOrDefault(s => s.Kind == StreamKind.Hevc);
        _ = _videoStream = video.Pid > 0 ? video : null;

        var audio = streams.FirstOrDefault(s => s.Kind is StreamKind.Aac or StreamKind.AacLatm or StreamKind.Mp3);
        if (audio.Pid > 0 && (_audioStream is not { } prev || prev.Kind != audio.Kind))
            _audioParser = new AudioFrameParser(audio.Kind);
        _ = _audioStream = audio.Pid > 0 ? audio : null;
    }

    private void OnPes(ElementaryStream stream, PesPacket pes)
    {
        if (_videoStream is { } v && stream.Pid == v.Pid)
            OnVideo(pes);
        else if (_audioStream is { } a && stream.Pid == a.Pid)
            OnAudio(pes);
    }

    private void OnVideo(PesPacket pes)
    {
        if (pes.Pts is not { } pts) return;
        // Some streams have PTS but no DTS; for a plain stream DTS == PTS.
        long dts = _videoClock.Unwrap(pes.Dts ?? pts);
        long cto = dts + Wrap(pts - (pes.Dts ?? pts));  // keep the (PTS-DTS) difference without re-wrapping

        // Take the raw Annex-B frame and pull the parameter sets out of it: they go into the
        // init segment's hvcC, not into the samples. Access unit delimiters are dropped.
        using var ms = new MemoryStream(pes.Payload.Length + 64);
        bool keyframe = false;
        foreach (var (off, len) in Hevc.SplitAnnexB(pes.Payload))
        {
            var nal = pes.Payload.AsSpan(off, len);
            if (nal.Length < 2) continue;
            int type = Hevc.NalType(nal);
            switch (type)
            {
                case Hevc.NalAud: continue;
                case Hevc.NalVps: _vps = nal.ToArray(); continue;
                case Hevc.NalSps:
                    if (_sps is not null && nal.SequenceEqual(_sps)) continue;
                    _sps = nal.ToArray();
                    _spsInfo = TryParseSps(_sps);
                    continue;
                case Hevc.NalPps: _pps = nal.ToArray(); continue;
            }

            keyframe |= Hevc.IsKeyframe(type);
            Span<byte> hdr = [(byte)(len >> 24), (byte)(len >> 16), (byte)(len >> 8), (byte)len];
            ms.Write(hdr);
            ms.Write(nal);
        }

        if (ms.Length == 0) return;  // a frame with nothing but parameter sets — common at the start of a stream

        if (_lastVideoDts != long.MinValue && Math.Abs(dts - _lastVideoDts) > MaxPlausibleJumpTicks)
        {
            // A discontinuity that slipped past us without the splice layer saying so (a
            // programme change on the same stream, or a more aggressive source).
            // Close what we have, start a new origin, drop the audio pending from the old one.
            if (_pendingVideo.Count > 0) EmitFragment(_lastVideoDts + EstimateFrameDuration());
            _origin = null;
            _audioNextTime = null;
            _pendingAudio.Clear();
            _pendingDiscontinuity = true;
        }
        _lastVideoDts = dts;

        if (!EnsureInitSegment(keyframe)) return;

        if (_origin is null)
        {
            if (!keyframe) return;
            _origin = dts - _timelineEnd;
        }

        if (_pendingVideo.Count > 0)
        {
            long segTicks = dts - _pendingVideo[0].Dts;
            // >= not >: a keyframe landing exactly on the target boundary closes the segment
            // there instead of one frame later.
            if ((keyframe && segTicks >= TargetSegmentTicks) || segTicks >= ForceCutTicks)
                EmitFragment(dts);
        }

        _pendingVideo.Add((dts, cto, ms.ToArray(), keyframe));
    }

    private void OnAudio(PesPacket pes)
    {
        // Gets dropped for everything up to and including the first parseable header: the parser
        // reports nothing before it locks on, and the config is what lets the init segment tell
        // AAC-LC from HE-AAC.
        if (_audioParser is null || _audioStream is null) return;
        bool wasAligned = _audioParser.IsAligned;
        var frames = _audioParser.Parse(pes.Payload);
        if (_origin is null || _audioParser.Config is not { } cfg) return;

        // Every timestamp gets re-derived from the frame count rather than trusted from the PES:
        // a broadcaster's TS multiplexer is allowed to be off by whole frames and it sounds fine,
        // but the tfdt of two fragments is what Safari compares with each other.
        if (pes.Pts is { } pts && wasAligned)
        {
            long ts = (_audioClock.Unwrap(pts) - _origin.Value) * cfg.SampleRate / 90000;
            if (_audioNextTime is not { } last || Math.Abs(ts - last) > 2048) _audioNextTime = ts;
        }

        if (_audioNextTime is null) return;
        foreach (var frame in frames)
        {
            long t = _audioNextTime.Value;
            _audioNextTime = t + frame.SampleCount;
            // In front of the origin is not allowed.
            if (t >= 0) _pendingAudio.Add((t, frame));
        }
    }

    /// <summary>Makes sure an init segment exists that the next fragment can point to. False if we don't have everything yet.</summary>
    private bool EnsureInitSegment(bool isKey)
    {
        if (_vps is null || _sps is null || _pps is null || _spsInfo is null) return false;

        bool configChanged = _initSps is not null && !_sps.AsSpan().SequenceEqual(_initSps);
        if (_initId >= 0 && !configChanged) return true;

        // A new init segment is only cut on a keyframe: the parameter sets land ahead of it and
        // the video has to be decodable from its first sample.
        var audioCfg = _audioParser?.Config;
        if (_initId < 0 && audioCfg is null && _audioStream is not null &&
            _videoSamplesWithoutAudio < MaxVideoSamplesWithoutAudio)
        {
            // Audio hasn't shown up yet — wait a little so the init segment can describe the
            // audio track too.
            _videoSamplesWithoutAudio++;
            return false;
        }
        if (!isKey) return _initId >= 0;

        // When the video config really does change, the fragment in progress is closed and the
        // next one is flagged as a discontinuity under a new init segment id.
        if (_initId >= 0 && _pendingVideo.Count > 0)
        {
            EmitFragment(_lastVideoDts);
            _pendingDiscontinuity = true;
        }

        var hvcC = Hevc.BuildHvcC(_vps, _sps, _pps, _spsInfo);
        var init = Mp4Writer.BuildInitSegment(new VideoTrackConfig(_spsInfo.Width, _spsInfo.Height, hvcC), audioCfg);
        _initId = _store.AddInitSegment(init);
        _initSps = _sps;
        _initHasAudio = audioCfg is not null;
        return true;
    }

    /// <summary>Closes the fragment in progress. <paramref name="cutDts"/> is where the video for THIS segment ends — the audio cut is derived from it.</summary>
    private void EmitFragment(long cutDts)
    {
        if (_origin is not { } origin || _pendingVideo.Count == 0 || _initId < 0)
        {
            _pendingVideo.Clear();
            return;
        }

        var samples = new List<VideoSample>(_pendingVideo.Count);
        for (int i = 0; i < _pendingVideo.Count; i++)
        {
            var (dts, cto, data, key) = _pendingVideo[i];
            long next = i + 1 < _pendingVideo.Count ? _pendingVideo[i + 1].Dts : cutDts;
            int duration = (int)Math.Clamp(next - dts, 1, 90000);
            samples.Add(new VideoSample(dts, (int)(cto - dts), data, key, duration));
        }

        long baseDts = _pendingVideo[0].Dts;
        long cut = Math.Max(cutDts, _pendingVideo[^1].Dts + 1);

        var audio = new List<AudioSample>();
        long audioBase = 0;
        if (_initHasAudio && _audioParser?.Config is { } cfg)
        {
            long cutAudio = (cut - origin) * cfg.SampleRate / 90000;
            int used = 0;
            foreach (var (t, f) in _pendingAudio)
            {
                if (t >= cutAudio) break;
                if (used == 0) audioBase = t;
                audio.Add(new AudioSample(f.Data, f.SampleCount));
                used++;
            }
            _pendingAudio.RemoveRange(0, used);
        }
        else
            _pendingAudio.Clear();  // the init segment has no audio track — these samples would have nowhere to go

        var fragment = Mp4Writer.BuildFragment(_fragmentSequence++, baseDts - origin, samples, audioBase, audio, _initHasAudio);
        _store.AddSegment(fragment, (cut - baseDts) / 90000.0, _pendingDiscontinuity, _initId);
        _pendingDiscontinuity = false;

        _timelineEnd = cut - origin;
        _pendingVideo.Clear();
    }

    private long EstimateFrameDuration()
        => _pendingVideo.Count >= 2 ? Math.Max(1, _pendingVideo[^1].Dts - _pendingVideo[^2].Dts) : 90000 / 25;

    /// <summary>
    /// The difference between two PTS values as a signed number of ticks. The MPEG-TS clock wraps
    /// at 2^33 — without this the stream "rewinds" 26.5 hours every time it wraps.
    /// </summary>
    private static long Wrap(long delta)
    {
        long d = ((delta % TimestampWrap) + TimestampWrap) % TimestampWrap;
        return d > TimestampWrap / 2 ? d - TimestampWrap : d;
    }

    /// <summary>A broken parameter set must not take the whole stage down — no config is used until a good one arrives.</summary>
    private static Hevc.SpsInfo? TryParseSps(byte[] sps)
    {
        try { return Hevc.ParseSps(sps); }
        catch (System.IO.InvalidDataException) { return null; }
    }

    /// <summary>
    /// Expands 33-bit timestamps beyond that. A jump of more than half the range counts as a wrap:
    /// forward wraps add one wrap to the offset, backward ones take one away.
    /// </summary>
    private sealed class TimestampUnwrapper
    {
        private long _offset;
        private long? _last;

        public long Unwrap(long raw)
        {
            if (_last is { } last)
            {
                long d = raw - last;
                if (d < -TimestampWrap / 2)
                    _offset += TimestampWrap;
                else if (d > TimestampWrap / 2)
                    _offset -= TimestampWrap;
            }
            _last = raw;
            return raw + _offset;
        }

        public void Reset() { _offset = 0; _last = null; }
    }
}
