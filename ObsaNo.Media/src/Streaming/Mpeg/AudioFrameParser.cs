/*
 * Splits a stream of PES audio payloads into whole AAC (ADTS), AC-3 or E-AC-3 frames. From the
 * first complete frame it builds the AudioConfig that an MP4 track needs, with an esds, dac3 or
 * dec3 box. Parse joins any held-back tail to the new payload, then asks the reader for the codec
 * at each offset for a verdict: a frame, a skipped substream, a need for more bytes, or lost sync,
 * which moves on by one byte. Bytes after the last whole frame wait in _pending, so a payload
 * boundary may split a frame anywhere.
 */
using System.Text;

namespace ObsaNo.Media.Streaming.Mpeg;

/// <summary>
/// One ADTS/AC-3/E-AC-3 frame's payload and the number of samples it holds.
/// </summary>
internal readonly record struct AudioFrame(byte[] Data, int SampleCount);

/// <summary>
/// Recovers audio frames from the fragments a PES packet hands us - fragment
/// boundaries bear no relation to frame boundaries, so bytes left over
/// between calls wait for the next one.
/// </summary>
internal sealed class AudioFrameParser
{
    /// <summary>
    /// AC-3 nominal bitrates indexed by frmsizecod &gt;&gt; 1; the 19 entries cover frmsizecod 0 to
    /// 37, which is why codes of 38 and up are rejected.
    /// </summary>
    private static readonly int[] s_ac3BitratesKbps =
    [
        32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384, 448, 512, 576, 640,
    ];

    /// <summary>
    /// Indexed by the 2-bit fscod; code 3 has no entry here, and each reader handles it separately.
    /// </summary>
    private static readonly int[] s_ac3SampleRates = [48000, 44100, 32000];
    /// <summary>
    /// Used when E-AC-3 fscod is 3 and the next two bits pick one of these reduced rates.
    /// </summary>
    private static readonly int[] s_eac3ReducedSampleRates = [24000, 22050, 16000];
    /// <summary>
    /// Full-bandwidth channel count per acmod; the LFE flag is added on top, so acmod 7 with lfeon
    /// gives 6.
    /// </summary>
    private static readonly int[] s_acmodChannels = [2, 1, 2, 3, 3, 4, 4, 5];

    /// <summary>
    /// ADTS sampling frequency index table; indices 13 to 15 fall outside it and are treated as
    /// lost sync.
    /// </summary>
    private static readonly int[] s_aacSampleRates =
    [
        96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350,
    ];

    private readonly StreamKind _kind;
    /// <summary>
    /// Bytes from the end of earlier payloads that did not yet form a whole frame, or were too few
    /// to check a header.
    /// </summary>
    private byte[] _pending;

    public AudioFrameParser(StreamKind kind)
    {
        _kind = kind;
        _pending = [];
    }

    /// <summary>
    /// Null until the first complete independent frame is read; after that it is never replaced,
    /// even if later headers disagree.
    /// </summary>
    public AudioConfig? Config { get; private set; }

    /// <summary>True when nothing is held back from the last call.</summary>
    public bool IsAligned => _pending.Length == 0;

    /// <summary>
    /// Drops held-back bytes only; Config survives, so a reset parser keeps reporting the format it
    /// first saw.
    /// </summary>
    public void Reset() => _pending = [];

    public List<AudioFrame> Parse(byte[] payload)
    {
        // An empty pending buffer reuses the payload array as is; otherwise both are joined into
        // one array, so a frame split across calls is read contiguously.
        byte[] data = _pending.Length == 0 ? payload : [.. _pending, .. payload];
        List<AudioFrame> frames = [];
        int offset = 0;

        while (offset < data.Length)
        {
            FrameResult result = _kind switch
            {
                StreamKind.Aac => TryReadAdtsFrame(data.AsSpan(offset)),
                StreamKind.Ac3 or StreamKind.Eac3 => TryReadDolbyFrame(data.AsSpan(offset)),
                _ => FrameResult.Unsupported,
            };

            // Too few bytes for a header or for the whole frame: stop and keep everything from
            // offset onward for the next call.
            if (result.Status == FrameStatus.NeedMoreData)
            {
                break;
            }

            // An unknown stream kind consumes the whole buffer, so nothing stays pending and no
            // frames are returned.
            if (result.Status == FrameStatus.Unsupported)
            {
                offset = data.Length;
                break;
            }

            // No sync word, or a header with impossible fields: slide one byte and retry, scanning
            // forward to the next candidate header.
            if (result.Status == FrameStatus.Resync)
            {
                offset++;
                continue;
            }

            if (result.Frame is { } frame)
            {
                frames.Add(frame);
            }

            // Reached for both Frame and Skip; Skip consumes the frame's bytes but yields nothing.
            offset += result.Consumed;
        }

        // The slice copies the tail into a new array, which is empty when the loop ended exactly
        // at the end.
        _pending = data[offset..];
        return frames;
    }

    private FrameResult TryReadDolbyFrame(ReadOnlySpan<byte> data)
    {
        // Eight bytes cover every header field either Dolby reader inspects: 40 bits for E-AC-3
        // and at most 56 for AC-3 up to lfeon.
        if (data.Length < 8)
        {
            return FrameResult.NeedMore;
        }

        if (data[0] != 0x0B || data[1] != 0x77)
        {
            return FrameResult.Lost;
        }

        // Both syntaxes put bsid in the top five bits of byte 5 (AC-3 has 16+16+2+6 bits before
        // it, E-AC-3 has 16+2+3+11+2+2+3+1), so bsid can choose the parser before either one runs.
        int bsid = data[5] >> 3;
        return bsid <= 10 ? ReadAc3Frame(data, bsid) : ReadEac3Frame(data, bsid);
    }

    private FrameResult ReadEac3Frame(ReadOnlySpan<byte> data, int bsid)
    {
        var reader = new BitReader(data);
        reader.Skip(16); // syncword
        int strmtyp = (int)reader.Read(2);
        int substreamId = (int)reader.Read(3);
        // frmsiz counts 16-bit words minus one: 767 gives 768 words, 1536 bytes.
        int frameSize = (((int)reader.Read(11)) + 1) * 2;
        int field = (int)reader.Read(2); // fscod, or fscod of half rate
        int sampleRate, sampleBlocks;
        // fscod 3 means a reduced rate chosen by the next two bits, and such frames always carry
        // six blocks; Math.Min keeps a code of 3 inside the three-entry table.
        if (field == 3)
        {
            sampleRate = s_eac3ReducedSampleRates[Math.Min(2, (int)reader.Read(2))];
            sampleBlocks = 6;
        }
        else
        {
            sampleRate = s_ac3SampleRates[field];
            int numblkscod = (int)reader.Read(2);
            // numblkscod 0 to 3 maps to 1, 2, 3 or 6 audio blocks of 256 samples each.
            sampleBlocks = numblkscod switch { 0 => 1, 1 => 2, 2 => 3, _ => 6 };
        }

        int acmod = (int)reader.Read(3);
        int lfeon = (int)reader.Read(1);
        // Checked before the length test, so a header claiming a tiny frame counts as lost sync
        // rather than being consumed.
        if (frameSize < 8)
        {
            return FrameResult.Lost;
        }

        if (data.Length < frameSize)
        {
            return FrameResult.NeedMore;
        }

        // Only the independent substream carries the layout an MP4 can describe.
        if (strmtyp != 0 || substreamId != 0)
        {
            // Dependent or additional substreams are stepped over whole, so they never reach the
            // output.
            return new FrameResult(FrameStatus.Skip, frameSize, null);
        }

        int sampleCount = sampleBlocks * 256;
        if (Config is null)
        {
            // Average rate in kbps from bytes per frame: 768 bytes at 48000 Hz with 1536 samples
            // gives 768*8*48000/1536/1000 = 192.
            int dataRate = (int)((long)frameSize * 8 * sampleRate / sampleCount / 1000);
            // The dec3 body totals 40 bits (five bytes) and describes one independent substream
            // with no dependents.
            var dec3 = new BitWriter();
            dec3.Write(dataRate, 13);
            dec3.Write(0, 3); // num_ind_sub - 1
            dec3.Write(field == 3 ? 3 : field, 2);
            dec3.Write(bsid, 5);
            dec3.Write(0, 1); // reserved
            dec3.Write(0, 1); // asvc
            dec3.Write(0, 3); // bsmod
            dec3.Write(acmod, 3);
            dec3.Write(lfeon, 1);
            dec3.Write(0, 3); // reserved
            dec3.Write(0, 4); // num_dep_sub = 0
            dec3.Write(0, 1); // reserved

            // The carried layout is the base substream's channel count - what
            // a stream without dependent substreams decodes to.
            Config = new AudioConfig("ec-3", sampleRate, s_acmodChannels[acmod] + lfeon, Box("dec3", dec3.ToArray()));
        }

        return new FrameResult(
            FrameStatus.Frame,
            frameSize,
            new AudioFrame(data[..frameSize].ToArray(), sampleCount));
    }

    private FrameResult ReadAc3Frame(ReadOnlySpan<byte> data, int bsid)
    {
        int fscod = data[4] >> 6;
        int frmsizecod = data[4] & 0x3F;
        // fscod 3 has no rate entry and frmsizecod 38 and up has no bitrate entry; both are
        // treated as lost sync.
        if (fscod == 3 || frmsizecod >= 38)
        {
            return FrameResult.Lost;
        }

        int sampleRate = s_ac3SampleRates[fscod];
        // Length in 16-bit words is kbps*96000/rate, plus one word for odd codes at 44100 Hz; code
        // 28 (384 kbps) gives 1536 bytes at 48000 Hz, 1670 at 44100 and 2304 at 32000.
        int frameSize = ((s_ac3BitratesKbps[frmsizecod >> 1] * 96000 / sampleRate)
            + (sampleRate == 44100 ? frmsizecod & 1 : 0)) * 2;
        if (data.Length < frameSize)
        {
            return FrameResult.NeedMore;
        }

        if (Config is null)
        {
            var reader = new BitReader(data);
            // 16+16+2+6+5 bits, leaving the reader at bsmod.
            reader.Skip(45); // syncword, crc1, fscod, frmsizecod, bsid
            int bsmod = (int)reader.Read(3);
            int acmod = (int)reader.Read(3);
            // cmixlev exists only for layouts with three front channels (odd acmod other than 1,
            // which is mono), surmixlev only when a surround channel exists, and dsurmod only for
            // acmod 2 stereo.
            if ((acmod & 0x1) != 0 && acmod != 0x1)
            {
                reader.Skip(2); // cmixlev
            }

            if ((acmod & 0x4) != 0)
            {
                reader.Skip(2); // surmixlev
            }

            if (acmod == 0x2)
            {
                reader.Skip(2); // dsurmod
            }

            int lfeon = (int)reader.Read(1);

            // AC3SpecificBox (ETSI TS 102 366, F.4).
            var dac3 = new BitWriter();
            // The dac3 body is 24 bits, three bytes.
            dac3.Write(fscod, 2);
            dac3.Write(bsid, 5);
            dac3.Write(bsmod, 3);
            dac3.Write(acmod, 3);
            dac3.Write(lfeon, 1);
            dac3.Write(frmsizecod >> 1, 5); // bit_rate_code
            dac3.Write(0, 5); // reserved

            Config = new AudioConfig("ac-3", sampleRate, s_acmodChannels[acmod] + lfeon, Box("dac3", dac3.ToArray()));
        }

        // An AC-3 frame always holds six blocks of 256 samples, hence the fixed 1536.
        return new FrameResult(
            FrameStatus.Frame,
            frameSize,
            new AudioFrame(data[..frameSize].ToArray(), 1536));
    }

    private FrameResult TryReadAdtsFrame(ReadOnlySpan<byte> data)
    {
        // Nine bytes is the longest ADTS header, the one followed by a CRC, so every field read
        // below is present.
        if (data.Length < 9)
        {
            return FrameResult.NeedMore;
        }

        // 12-bit syncword 0xFFF.
        if (data[0] != 0xFF || (data[1] & 0xF0) != 0xF0)
        {
            return FrameResult.Lost;
        }

        bool protectionAbsent = (data[1] & 0x01) == 1;
        int profile = ((data[2] >> 6) & 0x3) + 1; // object type is the profile + 1
        int samplingIndex = (data[2] >> 2) & 0xF;
        // channel_configuration straddles bytes 2 and 3: its high bit is the last bit of byte 2.
        int channelConfig = ((data[2] & 0x01) << 2) | (data[3] >> 6);
        // 13-bit frame length that includes the header.
        int frameLength = ((data[3] & 0x03) << 11) | (data[4] << 3) | (data[5] >> 5);
        // Two CRC bytes follow the 7-byte header when protection is present.
        int headerLength = protectionAbsent ? 7 : 9;
        // A zero length would advance the parse loop by nothing, and one no longer than the header
        // leaves no payload, so both count as lost sync.
        if (samplingIndex >= s_aacSampleRates.Length || frameLength <= headerLength)
        {
            return FrameResult.Lost;
        }

        if (data.Length < frameLength)
        {
            return FrameResult.NeedMore;
        }

        if (Config is null)
        {
            // AudioSpecificConfig: object type, sampling index, channel config, in 13 bits.
            byte[] asc = [(byte)((profile << 3) | (samplingIndex >> 1)), (byte)(((samplingIndex & 1) << 7) | (channelConfig << 3))];
            // AAC LC (profile 2), index 3 (48000 Hz) and two channels pack to 0x11 0x90; channel
            // config 0 is reported as one channel.
            Config = new AudioConfig("mp4a", s_aacSampleRates[samplingIndex], Math.Max(1, channelConfig), BuildEsds(asc));
        }

        // The frame handed out drops the ADTS header and CRC, leaving raw AAC; each holds 1024
        // samples.
        return new FrameResult(
            FrameStatus.Frame,
            frameLength,
            new AudioFrame(data.Slice(headerLength, frameLength - headerLength).ToArray(), 1024));
    }

    /// <summary>
    /// An 'esds' elementary stream descriptor box around the audio specific
    /// config - what an MP4 demuxer expects in place of ADTS headers.
    /// </summary>
    private static byte[] BuildEsds(byte[] audioSpecificConfig)
    {
        // Tag 0x05 wraps the AudioSpecificConfig bytes.
        byte[] decoderSpecific = Descriptor(0x05, audioSpecificConfig);
        // Tag 0x04 decoder config; 0x15 is stream type 5 shifted left two with the reserved bit
        // set, and buffer size and bitrates are left zero.
        byte[] decoderConfig = Descriptor(0x04, [
            0x40, // object type: AAC
            0x15, // audio stream
            0, 0, 0, // buffer size
            0, 0, 0, 0, // max bitrate
            0, 0, 0, 0, // average bitrate
            .. decoderSpecific,
        ]);
        // Tag 0x06 SL config with predefined value 2.
        byte[] slConfig = Descriptor(0x06, [0x02]);
        // Tag 0x03 ES descriptor: two zero bytes of ES_ID and a zero flags byte come before the
        // nested descriptors.
        byte[] descriptor = Descriptor(0x03, [0, 0, 0, .. decoderConfig, .. slConfig]);
        // Four zero bytes of version and flags come before the descriptor; the whole box is 39
        // bytes.
        return Box("esds", [0, 0, 0, 0, .. descriptor]);
    }

    /// <summary>
    /// The length goes in a single byte; the bodies built here are at most 25 bytes.
    /// </summary>
    private static byte[] Descriptor(byte tag, byte[] body) => [tag, (byte)body.Length, .. body];

    private static byte[] Box(string type, byte[] body)
    {
        // Box size is big-endian and includes the 8-byte size-and-type header.
        int size = 8 + body.Length;
        return
        [
            (byte)(size >> 24),
            (byte)(size >> 16),
            (byte)(size >> 8),
            (byte)size,
            .. Encoding.ASCII.GetBytes(type),
            .. body,
        ];
    }

    /// <summary>
    /// Consumed is how far Parse advances; every preset result leaves it at zero.
    /// </summary>
    private readonly record struct FrameResult(FrameStatus Status, int Consumed, AudioFrame? Frame)
    {
        public static readonly FrameResult NeedMore = new(FrameStatus.NeedMoreData, 0, null);
        public static readonly FrameResult Lost = new(FrameStatus.Resync, 0, null);
        public static readonly FrameResult Unsupported = new(FrameStatus.Unsupported, 0, null);
    }

    private enum FrameStatus
    {
        Frame,
        /// <summary>
        /// Frame bytes consumed with no output, used for E-AC-3 substreams other than the
        /// independent one.
        /// </summary>
        Skip,
        NeedMoreData,
        Resync,
        Unsupported,
    }

    /// <summary>Writes the dec3/dac3 boxes MP4 expects a bit at a time.</summary>
    private sealed class BitWriter
    {
        /// <summary>
        /// A zero byte is appended whenever a write starts a fresh byte, so a final partial byte is
        /// padded with zero bits.
        /// </summary>
        private readonly List<byte> _bytes = [];
        private int _bitCount;

        /// <summary>
        /// Writes the low bits bits of value, most significant first; higher bits of value are
        /// ignored.
        /// </summary>
        public void Write(int value, int bits)
        {
            for (int i = bits - 1; i >= 0; i--)
            {
                if (_bitCount % 8 == 0)
                {
                    _bytes.Add(0);
                }

                if ((value >> i & 1) != 0)
                {
                    // Bit k of the current byte, counted from the most significant, is 0x80 >> k.
                    _bytes[^1] |= (byte)(0x80 >> (_bitCount % 8));
                }

                _bitCount++;
            }
        }

        public byte[] ToArray() => [.. _bytes];
    }
}
