/*
 * Turns raw MPEG-TS bytes, fed in chunks of any size, into PES packets for each elementary stream.
 * Write finds the 0x47 sync byte and keeps a partial 188-byte packet in _carry for the next call.
 * HandlePacket sends PID 0 to ParsePat, the PID learned from the PAT to ParsePmt, and payloads of
 * PIDs listed in the latest PMT into per-PID buffers. A buffer is decoded and raised through Pes
 * when its PID starts a new payload unit or when Flush runs, so nothing is collected until a PAT
 * and then a PMT have been seen.
 */
namespace ObsaNo.Media.Streaming.Mpeg;

/// <summary>
/// Kind comes from Classify, and StreamType keeps the raw stream_type byte from the PMT entry.
/// </summary>
internal readonly record struct ElementaryStream(int Pid, StreamKind Kind, byte StreamType)
{
    public bool IsVideo => Kind is StreamKind.H264 or StreamKind.Hevc or StreamKind.Mpeg2Video;
    public bool IsAudio => Kind is StreamKind.Aac or StreamKind.MpegAudio or StreamKind.Ac3 or StreamKind.Eac3;
}

internal readonly record struct PesPacket(long? Pts, long? Dts, byte[] Payload);

/// <summary>
/// Re-assembles MpegTS packets into elementary stream PES packets.
/// The consumer never sees transport packets, only PES payloads with 90kHz PTS/DTS.
/// </summary>
internal sealed class TsDemuxer
{
    private const int PacketSize = 188;

    private readonly byte[] _carry = new byte[PacketSize];
    private int _carryLength;

    private readonly Dictionary<int, MemoryStream> _pesBuffers = new();
    private int _pmtPid = -1;

    private IReadOnlyList<ElementaryStream> _streams = Array.Empty<ElementaryStream>();
    public IReadOnlyList<ElementaryStream> Streams => _streams;

    public event Action<IReadOnlyList<ElementaryStream>>? ProgramChanged;
    public event Action<ElementaryStream, PesPacket>? Pes;

    /// <summary>Feeds an arbitrary chunk of raw MpegTS bytes.</summary>
    public void Write(ReadOnlySpan<byte> data)
    {
        // Stitch a packet that a previous chunk left unfinished.
        if (_carryLength > 0)
        {
            // The chunk may still be too short to finish the packet, so it is appended and the
            // call returns.
            int need = PacketSize - _carryLength;
            if (data.Length < need)
            {
                data.CopyTo(_carry.AsSpan(_carryLength));
                _carryLength += data.Length;
                return;
            }
            data[..need].CopyTo(_carry.AsSpan(_carryLength));
            data = data[need..];
            _carryLength = 0;
            // A carried packet that does not begin with a sync byte is dropped, because the
            // leftover at the end of the loop can start on a byte that has not been checked yet.
            if (_carry[0] == 0x47)
                HandlePacket(_carry);
        }

        int o = 0;
        while (data.Length - o >= PacketSize)
        {
            // Until a sync byte is found, the scan moves forward one byte at a time.
            if (data[o] != 0x47) // TS sync byte
            {
                o++;
                continue;
            }
            HandlePacket(data.Slice(o, PacketSize));
            o += PacketSize;
        }

        // Fewer than 188 bytes remain here, so they fit in _carry. For example, an aligned
        // 500-byte chunk handles packets at 0 and 188 and carries 124 bytes, and the next call
        // then needs 64 more.
        data = data[o..];
        data.CopyTo(_carry);
        _carryLength = data.Length;
    }

    /// <summary>Emits the open PES packet of every stream.</summary>
    public void Flush()
    {
        // The keys are copied first because FlushPes removes entries from the dictionary it would
        // otherwise be iterating.
        foreach (int pid in _pesBuffers.Keys.ToList())
            FlushPes(pid);
    }

    public void Reset()
    {
        _carryLength = 0;
        _pesBuffers.Clear();
        _pmtPid = -1;
        _streams = Array.Empty<ElementaryStream>();
    }

    // ---- TS packets --------------------------------------------------------

    private void HandlePacket(ReadOnlySpan<byte> packet)
    {
        // The code reads these header bits: payload_unit_start_indicator, the 13-bit PID, and
        // adaptation_field_control (1 is payload only, 2 is adaptation only, 3 is both, 0 is
        // reserved).
        bool payloadUnitStart = (packet[1] & 0x40) != 0;
        int pid = ((packet[1] & 0x1f) << 8) | packet[2];
        int adaptation = (packet[3] >> 4) & 0x03;

        int offset = 4;
        if (adaptation is 2 or 3) // adaptation field present
            offset += 1 + packet[4];
        if (adaptation == 0 || adaptation == 2 || offset >= PacketSize)
            return;

        var payload = packet[offset..];

        if (pid == 0) // PAT
        {
            // PSI is parsed only from the packet that starts a section, and continuation packets
            // are ignored.
            if (payloadUnitStart) ParsePat(payload);
            return;
        }
        if (pid == _pmtPid) // PMT
        {
            if (payloadUnitStart) ParsePmt(payload);
            return;
        }
        if (!TryGetStream(pid, out var stream))
            return;

        if (payloadUnitStart)
        {
            FlushPes(pid);
            _pesBuffers[pid] = new MemoryStream();
        }
        // A PID's payload is collected only after its first unit start. Packets that arrive before
        // it have no buffer and are dropped.
        if (_pesBuffers.TryGetValue(pid, out var buffer))
            buffer.Write(payload);
    }

    private void FlushPes(int pid)
    {
        if (!_pesBuffers.Remove(pid, out var buffer) || !TryGetStream(pid, out var stream))
            return;

        var pes = buffer.GetBuffer().AsSpan(0, (int)buffer.Length);
        // The PES header is read as start code 00 00 01, stream_id, a two-byte length, flags at
        // byte 6, PTS_DTS_flags at byte 7 and the header data length at byte 8. PES_packet_length
        // is ignored, so the payload runs to the end of the buffer.
        if (pes.Length < 9 || pes[0] != 0 || pes[1] != 0 || pes[2] != 1)
            return;

        int flags = pes[7];
        int headerLength = pes[8];
        if (9 + headerLength > pes.Length)
            return;

        // PTS sits in bytes 9–13. DTS sits in bytes 14–18 only when both flag bits are set.
        long? pts = (flags & 0x80) != 0 && pes.Length >= 14 ? ReadTimestamp(pes[9..]) : null;
        long? dts = (flags & 0xc0) == 0xc0 && pes.Length >= 19 ? ReadTimestamp(pes[14..]) : null;

        Pes?.Invoke(stream, new PesPacket(pts, dts, pes[(9 + headerLength)..].ToArray()));
    }

    /// <summary>
    /// The 33-bit 90 kHz timestamp is rebuilt from 3+15+15 bit groups, and the marker bits in the
    /// low bit of bytes 0, 2 and 4 are masked off.
    /// </summary>
    private static long ReadTimestamp(ReadOnlySpan<byte> b)
        => ((long)(b[0] & 0x0e) << 29) | ((long)b[1] << 22) | ((long)(b[2] & 0xfe) << 14)
         | ((long)b[3] << 7) | ((long)(b[4] & 0xfe) >> 1);

    private bool TryGetStream(int pid, out ElementaryStream stream)
    {
        foreach (var s in _streams)
        {
            if (s.Pid == pid)
            {
                stream = s;
                return true;
            }
        }
        stream = default;
        return false;
    }

    // ---- PSI ---------------------------------------------------------------

    private void ParsePat(ReadOnlySpan<byte> payload)
    {
        payload = SkipPointerField(payload);
        if (payload.Length < 12)
            return;

        // After table_id, section_length and five more header bytes, program entries start at byte
        // 8. End excludes the 4-byte CRC, so a section_length of 13 gives end 12, which is one
        // entry.
        int sectionLength = ((payload[1] & 0x0f) << 8) | payload[2];
        int end = Math.Min(payload.Length, 3 + sectionLength - 4); // excluding CRC
        for (int i = 8; i + 4 <= end; i += 4)
        {
            int programNumber = (payload[i] << 8) | payload[i + 1];
            // Program number 0 names the network PID and is skipped. Only the first real program
            // is used.
            if (programNumber != 0)
            {
                _pmtPid = ((payload[i + 2] & 0x1f) << 8) | payload[i + 3];
                break;
            }
        }
    }

    private void ParsePmt(ReadOnlySpan<byte> payload)
    {
        payload = SkipPointerField(payload);
        if (payload.Length < 12)
            return;

        int sectionLength = ((payload[1] & 0x0f) << 8) | payload[2];
        // Stream entries follow the program-level descriptors, which are program_info_length bytes
        // long and start at byte 12.
        int programInfoLength = ((payload[10] & 0x0f) << 8) | payload[11];
        int end = Math.Min(payload.Length, 3 + sectionLength - 4);

        var streams = new List<ElementaryStream>();
        int i = 12 + programInfoLength;
        while (i + 5 <= end)
        {
            byte streamType = payload[i];
            int elementaryPid = ((payload[i + 1] & 0x1f) << 8) | payload[i + 2];
            int esInfoLength = ((payload[i + 3] & 0x0f) << 8) | payload[i + 4];
            // Descriptor bytes are clipped to the section end so a long es_info_length cannot
            // overrun.
            var descriptors = payload.Slice(i + 5, Math.Min(esInfoLength, Math.Max(0, end - (i + 5))));

            streams.Add(new ElementaryStream(elementaryPid, Classify(streamType, descriptors), streamType));
            i += 5 + esInfoLength;
        }

        // The record structs compare by value, so a repeated identical PMT does not raise
        // ProgramChanged.
        if (streams.SequenceEqual(_streams))
            return;

        _streams = streams;
        ProgramChanged?.Invoke(streams);
    }

    private static StreamKind Classify(byte streamType, ReadOnlySpan<byte> descriptors)
    {
        switch (streamType)
        {
            case 0x1b: return StreamKind.H264;
            case 0x24: return StreamKind.Hevc;
            case 0x01: case 0x02: return StreamKind.Mpeg2Video;
            case 0x0f: return StreamKind.Aac;
            case 0x03: case 0x04: return StreamKind.MpegAudio;
            case 0x81: return StreamKind.Ac3;
            case 0x87: return StreamKind.Eac3;
        }

        // Private streams are identified by registration descriptors.
        int d = 0;
        // For unlisted stream types, the first descriptor that matches decides the kind. A
        // descriptor whose length runs past the data stops the scan.
        while (d + 2 <= descriptors.Length)
        {
            byte tag = descriptors[d];
            byte length = descriptors[d + 1];
            if (d + 2 + length > descriptors.Length) break;
            var body = descriptors.Slice(d + 2, length);
            switch (tag)
            {
                case 0x6a: return StreamKind.Ac3;   // AC-3 descriptor
                case 0x7a: return StreamKind.Eac3;  // enhanced AC-3 descriptor
                case 0x05: // registration descriptor
                    if (body.SequenceEqual("AC-3"u8)) return StreamKind.Ac3;
                    if (body.SequenceEqual("EAC3"u8)) return StreamKind.Eac3;
                    if (body.SequenceEqual("HEVC"u8)) return StreamKind.Hevc;
                    break;
            }
            d += 2 + length;
        }
        return StreamKind.Unknown;
    }

    private static ReadOnlySpan<byte> SkipPointerField(ReadOnlySpan<byte> payload)
    {
        // The pointer_field counts the filler bytes before the section. An empty result makes the
        // callers' length checks fail.
        if (payload.Length <= 0 || payload[0] + 1 >= payload.Length)
            return ReadOnlySpan<byte>.Empty;
        return payload[(payload[0] + 1)..];
    }
}
