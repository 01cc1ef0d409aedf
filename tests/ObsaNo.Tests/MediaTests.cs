/*
 * Checks the media code against hand-built input and the local Xtream server process. A bit writer
 * builds H.264 and HEVC sequence parameter sets, and the parsed sizes must equal the cropped
 * picture. LocalHlsBridge must pass a playlist URL through unchanged with no bridge. A raw .ts URL
 * must become a loopback HLS index whose first listed segment starts with the transport-stream
 * sync byte 0x47 and probes as 240 lines high.
 */
using System.Net.Http;
using ObsaNo.Media.Streaming;
using ObsaNo.Media.Streaming.Mpeg;

namespace ObsaNo.Tests;

public class MediaTests
{
    /// <summary>Writes the bits of a parameter set: fixed-width fields and Exp-Golomb numbers.</summary>
    private sealed class BitWriter
    {
        /// <summary>
        /// Bits in writing order, most significant first; Nal packs them eight at a time into
        /// bytes.
        /// </summary>
        private readonly List<bool> _bits = [];

        public BitWriter Bits(long value, int count)
        {
            for (int i = count - 1; i >= 0; i--) _bits.Add(((value >> i) & 1) == 1);
            return this;
        }

        public BitWriter Ue(uint value)
        {
            // Exp-Golomb length is the bit length of value + 1: for Ue(4), 5 is 101, so length is
            // 3 and the code written is 00 then 101.
            int length = 32 - System.Numerics.BitOperations.LeadingZeroCount(value + 1);
            return Bits(0, length - 1).Bits(value + 1, length);
        }

        public byte[] Nal(params byte[] header)
        {
            // The stop bit comes before the zero padding to a whole byte, and the given header
            // bytes go in front unchanged.
            Bits(1, 1);
            while (_bits.Count % 8 != 0) _bits.Add(false);
            return [.. header, .. _bits.Chunk(8).Select(b => (byte)b.Aggregate(0, (acc, bit) => acc << 1 | (bit ? 1 : 0)))];
        }
    }

    [Fact]
    public void SequenceParameterSetsGiveTheCroppedPictureSize()
    {
        // H.264 baseline, 120x68 macroblocks (1920x1088) cropped by 4 chroma rows at the bottom.
        byte[] h264 = new BitWriter().Bits(66, 8).Bits(0, 16).Ue(0).Ue(0).Ue(2).Ue(1).Bits(0, 1)
            .Ue(119).Ue(67).Bits(1, 1).Bits(1, 1).Bits(1, 1).Ue(0).Ue(0).Ue(0).Ue(4).Bits(0, 1).Nal(0x67);
        // With 4:2:0 and frame-only coding a crop unit is two rows, so 4 units take 8 rows: 68
        // macroblocks × 16 = 1088, less 8, gives 1080.
        Assert.Equal((1920, 1080), H264.ParseSpsSize(h264));

        // HEVC Main, 1920x1088 luma samples with a conformance window of 4 chroma rows.
        byte[] hevc = new BitWriter().Bits(0, 4).Bits(0, 3).Bits(1, 1).Bits(0x01600000, 32).Bits(0, 64)
            .Ue(0).Ue(1).Ue(1920).Ue(1088).Bits(1, 1).Ue(0).Ue(0).Ue(0).Ue(4).Ue(0).Ue(0).Nal(0x42, 0x01);
        Hevc.SpsInfo info = Hevc.ParseSps(hevc);
        // The HEVC window is counted the same way: 1088 less 4 × 2 rows is 1080, and
        // chroma_format_idc 1 is written right after the parameter set id.
        Assert.Equal((1920, 1080, 1), (info.Width, info.Height, info.ChromaFormatIdc));
    }

    [Fact]
    public async Task BridgeRelaysRawTransportStreamsAndPassesPlaylistsThrough()
    {
        using StubServer server = new();
        using HttpClient http = new();

        Uri playlist = new($"{server.Url}live/demo/demo/110.m3u8");
        var (same, none) = await LocalHlsBridge.PrepareAsync(playlist, default);
        Assert.Equal((playlist, null), (same, none));

        // A raw MPEG-TS (4 s of 240-line H.264, a keyframe each second) is cut into local HLS segments.
        var (local, bridge) = await LocalHlsBridge.PrepareAsync(new Uri($"{server.Url}live/demo/demo/110/1.ts"), default);
        using (bridge)
        {
            Assert.NotNull(bridge);
            Assert.Equal("127.0.0.1", local.Host);
            string index = await http.GetStringAsync(local);
            string segment = index.Split('\n').First(line => line.StartsWith("seg", StringComparison.Ordinal));
            byte[] bytes = await http.GetByteArrayAsync(new Uri(local, segment));
            Assert.Equal(0x47, bytes[0]);
            Assert.Equal(240, await StreamResolutionProbe.ProbeVideoHeightAsync(local, default));
        }
    }
}
