/*
 * Splits a raw MPEG-TS byte feed into segments of about two seconds, hands them to a SegmentStore,
 * and copies packets unchanged. Write realigns the feed into 188-byte packets. HandlePacket reads
 * PSI tables and PES timestamps from each packet, and OnTimingUnitStart decides where segments
 * open and close. The PAT yields the PMT PID and the PMT yields the timing PID, so a segment can
 * open only after both tables have been seen. BeginDiscontinuity clears this shared state so the
 * whole sequence starts over.
 */
namespace ObsaNo.Media.Streaming;

/// <summary>
/// Cuts an MPEG-TS byte stream into bounded live segments without remuxing.
/// <para>
/// Each segment begins with the latest PAT and PMT packets; all other packets are copied
/// byte for byte. Cuts are timed by the PES timestamps of the selected video stream, or of
/// the first audio/private stream when the program carries no video.
/// </para>
/// </summary>
internal sealed class TsPassthroughSegmenter : ILiveSegmenter
{
    SegmentStore _store;

    const int PacketSize = 188;
    const double TargetSeconds = 2.0;
    const double ForceCutSeconds = 6.0;
    const double MaxPlausibleSegmentSeconds = 30;
    const long PtsMask = (1L << 33) - 1;

    /// <summary>
    /// Holds the tail of a packet split across Write calls; _carryLength counts its valid bytes and
    /// always stays below PacketSize.
    /// </summary>
    readonly byte[] _carry;
    int _carryLength;
    byte[]? _pat;
    byte[]? _pmt;
    /// <summary>
    /// -1 means not yet known; a PID is at most 0x1FFF, so -1 never matches a packet.
    /// </summary>
    int _pmtPid = -1;
    int _timingPid = -1;
    bool _timingPidIsVideo;
    int _videoStreamType;

    readonly MemoryStream _current = new();
    /// <summary>
    /// Set while a segment is open; packets are copied into _current only then.
    /// </summary>
    long? _currentStartPts;
    long _lastPts = -1;
    /// <summary>
    /// Once a first segment has opened, later segments may start on any timing unit, so a forced
    /// cut need not wait for a keyframe; BeginDiscontinuity clears it.
    /// </summary>
    bool _continuing;
    bool _pendingDiscontinuity;

    public TsPassthroughSegmenter(SegmentStore store)
    {
        _store = store;
        _carry = new byte[PacketSize];
    }

    /// <summary>Accepts upstream bytes, repairing carrier packets that cross read boundaries.</summary>
    public void Write(ReadOnlySpan<byte> data)
    {
        if (_carryLength > 0)
        {
            int needed = PacketSize - _carryLength;
            if (data.Length < needed)
            {
                data.CopyTo(_carry.AsSpan(_carryLength));
                _carryLength += data.Length;
                return;
            }
            data[..needed].CopyTo(_carry.AsSpan(_carryLength));
            data = data[needed..];
            _carryLength = 0;
            // A carried packet that does not start with the sync byte is dropped rather than
            // resynced.
            if (_carry[0] == 0x47) HandlePacket(_carry); // sync byte
        }

        int at = 0;
        while (data.Length - at >= PacketSize)
        {
            // Advances one byte at a time to regain packet alignment after stray or lost bytes.
            if (data[at] != 0x47) // sync byte
            {
                at++;
                continue;
            }
            HandlePacket(data.Slice(at, PacketSize));
            at += PacketSize;
        }

        // Fewer than 188 bytes remain here, so they always fit in _carry.
        data.Slice(at).CopyTo(_carry);
        _carryLength = data.Length - at;
    }

    /// <summary>
    /// Discards the media in progress at an upstream stream boundary.
    /// The stored PAT/PMT are dropped too, so the next segment begins only once a complete
    /// PAT/PMT pair has arrived again; that segment is marked as a discontinuity.
    /// </summary>
    public void BeginDiscontinuity()
    {
        _carryLength = 0;
        _current.SetLength(0);
        _currentStartPts = null;
        _lastPts = -1;
        _continuing = false;
        _pat = null;
        _pmt = null;
        _pmtPid = -1;
        _timingPid = -1;
        _pendingDiscontinuity = true;
    }

    /// <summary>Tracks PSI and timing, and copies each packet unchanged into the open segment.</summary>
    private void HandlePacket(ReadOnlySpan<byte> packet)
    {
        // Reads payload_unit_start_indicator, the 13-bit PID and the adaptation_field_control bits
        // from the 4-byte header.
        bool start = (packet[1] & 0x40) != 0;
        int pid = ((packet[1] & 0x1F) << 8) | packet[2];
        int adaptation = (packet[3] >> 4) & 0b11;
        int payloadAt = 4;
        bool randomAccess = false;
        if (adaptation is 2 or 3)
        {
            byte length = packet[4];
            // Bit 0x40 of the adaptation flags byte is the random_access_indicator; a zero-length
            // adaptation field has no flags byte.
            if (length > 0) randomAccess = (packet[5] & 0x40) != 0;
            payloadAt = 5 + length;
        }
        var payload = (adaptation is 1 or 3) && payloadAt < PacketSize
            ? packet[payloadAt..]
            : ReadOnlySpan<byte>.Empty;

        // Table packets return early and are not copied, because each segment is prefixed with the
        // stored copies instead.
        if (pid == 0 && start && payload.Length > 0) // PAT
        {
            _pat = packet.ToArray();
            ParsePat(payload);
            return;
        }
        if (pid == _pmtPid && start && payload.Length > 0)
        {
            _pmt = packet.ToArray();
            ParsePmt(payload);
            return;
        }
        // Timing runs before the copy below, so the packet that opens a new segment becomes its
        // first packet after the PAT and PMT.
        if (pid == _timingPid && start && TryReadPts(payload, out long pts))
        {
            OnTimingUnitStart(pts, !_timingPidIsVideo || randomAccess || IsKeyframe(payload));
        }
        if (_currentStartPts is not null) _current.Write(packet);
    }

    /// <summary>
    /// Cuts at a keyframe once <see cref="TargetSeconds"/> have elapsed, or anywhere after
    /// <see cref="ForceCutSeconds"/>. A timestamp jump beyond
    /// <see cref="MaxPlausibleSegmentSeconds"/> closes the segment and marks the next one as a
    /// discontinuity.
    /// </summary>
    private void OnTimingUnitStart(long pts, bool isKeyframe)
    {
        if (_currentStartPts is long start)
        {
            double elapsed = SignedPtsDeltaSeconds(pts, start);
            if (_lastPts >= 0 &&
                Math.Abs(SignedPtsDeltaSeconds(pts, _lastPts)) > MaxPlausibleSegmentSeconds)
            {
                // The jumped timestamp is not counted: the duration runs from the start to the
                // last plausible timestamp, with a floor of 0.1 s.
                CloseSegment(Math.Max(0.1, SignedPtsDeltaSeconds(_lastPts, start)));
                _pendingDiscontinuity = true;
            }
            else if ((isKeyframe && elapsed >= TargetSeconds) || elapsed >= ForceCutSeconds)
            {
                CloseSegment(elapsed);
            }
        }

        _lastPts = pts;
        // After a cut, this same timestamp opens the next segment, because _continuing is set and
        // both tables are stored, so consecutive segments leave no gap.
        if (_currentStartPts is null &&
            (isKeyframe || !_timingPidIsVideo || _continuing) &&
            _pat is not null && _pmt is not null)
        {
            _currentStartPts = pts;
            _continuing = true;
            _current.SetLength(0);
            _current.Write(_pat);
            _current.Write(_pmt);
        }
    }

    private void CloseSegment(double duration)
    {
        _store.AddSegment(_current.ToArray(), duration, _pendingDiscontinuity, -1);
        _pendingDiscontinuity = false;
        _current.SetLength(0);
        _currentStartPts = null;
    }

    private void ParsePat(ReadOnlySpan<byte> payload)
    {
        payload = SkipPointerField(payload);
        if (payload.Length < 12) return;
        int sectionLength = ((payload[1] & 0x0F) << 8) | payload[2];
        // Stops before the 4-byte CRC. section_length counts bytes after byte 3, so a value of 13
        // gives end 12 and one program entry at offset 8.
        int end = Math.Min(payload.Length, 3 + sectionLength - 4);
        for (int at = 8; at + 4 <= end; at += 4)
        {
            // Program number 0 points at the network PID rather than a PMT and is skipped; only
            // the first real program is used.
            if (((payload[at] << 8) | payload[at + 1]) != 0)
            {
                _pmtPid = ((payload[at + 2] & 0x1F) << 8) | payload[at + 3];
                return;
            }
        }
    }

    private void ParsePmt(ReadOnlySpan<byte> payload)
    {
        payload = SkipPointerField(payload);
        if (payload.Length < 12) return;
        int sectionLength = ((payload[1] & 0x0F) << 8) | payload[2];
        int programInfoLength = ((payload[10] & 0x0F) << 8) | payload[11];
        int end = Math.Min(payload.Length, 3 + sectionLength - 4);
        int video = -1, videoType = 0, timing = -1;
        // Each elementary entry is 5 bytes followed by descriptorLength bytes of descriptors,
        // which are skipped.
        for (int at = 12 + programInfoLength; at + 5 <= end;)
        {
            byte streamType = payload[at];
            int elementaryPid = ((payload[at + 1] & 0x1F) << 8) | payload[at + 2];
            int descriptorLength = ((payload[at + 3] & 0x0F) << 8) | payload[at + 4];
            // Video stream types 1, 2, 0x1B and 0x24 are MPEG-1/2, H.264 and HEVC; the first
            // listed video stream wins.
            if (video < 0 && streamType is 1 or 2 or 0x1B or 0x24)
            {
                video = elementaryPid;
                videoType = streamType;
            }
            else if (timing < 0 &&
                streamType is 3 or 4 or 6 or 0xF or 0x81 or 0x87)
            {
                timing = elementaryPid;
            }
            at += 5 + descriptorLength;
        }
        // If the PMT lists neither kind of stream, the earlier timing PID stays in place.
        if (video >= 0)
        {
            _timingPid = video;
            _timingPidIsVideo = true;
            _videoStreamType = videoType;
        }
        else if (timing >= 0)
        {
            _timingPid = timing;
            _timingPidIsVideo = false;
        }
    }

    private static double SignedPtsDeltaSeconds(long to, long from)
    {
        // Wraps the difference to 33 bits and reads values above uint.MaxValue as negative. For
        // example, from 2^33-1 to 100 gives a delta of 101 ticks, about 1.1 ms forward.
        long delta = (to - from) & PtsMask;
        if (delta > uint.MaxValue) delta -= PtsMask + 1;
        return delta / 90000.0;
    }

    private static ReadOnlySpan<byte> SkipPointerField(ReadOnlySpan<byte> payload)
    {
        // The first byte is pointer_field; a pointer reaching the end of the payload yields an
        // empty span, which the callers' length checks reject.
        if (payload.Length <= 0 || payload[0] + 1 >= payload.Length) return ReadOnlySpan<byte>.Empty;
        return payload[(payload[0] + 1)..];
    }

    private static bool TryReadPts(ReadOnlySpan<byte> pes, out long pts)
    {
        pts = 0;
        // Requires the 00 00 01 start code and the PTS flag in bit 0x80 of byte 7; the 33-bit PTS
        // is spread over bytes 9 to 13 with the marker bits masked out.
        if (pes.Length < 14 || pes[0] != 0 || pes[1] != 0 || pes[2] != 1) return false;
        if ((pes[7] & 0x80) == 0) return false;
        pts = (((long)pes[9] & 0x0E) << 29) | ((long)pes[10] << 22) |
              (((long)pes[11] & 0xFE) << 14) | ((long)pes[12] << 7) | (((long)pes[13] & 0xFE) >> 1);
        return true;
    }

    private bool IsKeyframe(ReadOnlySpan<byte> pes)
    {
        // pes[8] is the PES header data length, so the elementary data starts at 9 plus that
        // value.
        if (pes.Length < 9 || 9 + pes[8] >= pes.Length) return false;
        var es = pes[(9 + pes[8])..];
        for (int at = 0; at + 4 < es.Length; at++)
        {
            if (es[at] == 0 && es[at + 1] == 0 && es[at + 2] == 1)
            {
                byte code = es[at + 3];
                // Random access points are the MPEG-2 sequence header 0xB3, H.264 IDR (5) or SPS
                // (7), and HEVC IRAP types 16 to 21 or VPS (32).
                bool random = _videoStreamType switch
                {
                    1 or 2 => code == 0xB3,
                    0x1B => (code & 0x1F) is 5 or 7,
                    0x24 => ((code >> 1) & 0x3F) is >= 16 and <= 21 or 32,
                    _ => false,
                };
                if (random) return true;
            }
        }
        return false;
    }
}
