/*
 * Turns track settings and already-encoded access units into the bytes of a fragmented MP4 stream:
 * one init segment, then any number of fragments, each a moof followed by the mdat it describes.
 * Both builders drive a private BoxWriter. It appends big-endian fields to one memory stream and
 * fills in each box's size when its using scope closes, so nesting in the code is nesting in the
 * file. Fragments refer to the track IDs that the init segment declares. Their trun data offsets
 * are patched after the moof is complete, because only then is its length known.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ObsaNo.Media.Streaming.Mpeg;

namespace ObsaNo.Media.Streaming.Fmp4;

/// <summary>
/// Serialises ISO BMFF (ISO/IEC 14496-12) boxes of the CMAF profile: the init
/// segment (<c>ftyp</c> + <c>moov</c>) and media fragments (<c>moof</c> +
/// <c>mdat</c>). The file is written directly by <see cref="BoxWriter"/> rather
/// than through a box object model - it is a fixed, well-known structure and
/// direct emission is shorter, allocation-friendlier and easier to follow.
/// </summary>
internal static class Mp4Writer
{
    /// <summary>
    /// Every tkhd, trex and tfhd uses these IDs, so fragments line up with the tracks declared by
    /// BuildInitSegment; audio, when present, is always the second track.
    /// </summary>
    public const int VideoTrackId = 1;
    public const int AudioTrackId = 2;

    /// <summary>
    /// Track timescale for the video track. 90 kHz is the MPEG standard and
    /// the duration of a 1/90000 s tick of the PTS clock is exactly one tick.
    /// </summary>
    public const int VideoTimescale = 90_000;

    /// <summary>
    /// <c>trun</c> per-sample flags for a keyframe: depends-on = none (2),
    /// is_non_sync = 0. Value is <c>0x02000000</c>.
    /// </summary>
    private const uint SampleFlagsSync = 0x0200_0000u;

    /// <summary>
    /// <c>trun</c> per-sample flags for a non-key frame: depends-on = yes (1),
    /// is_non_sync = 1, i.e. <c>0x01010000</c>.
    /// </summary>
    private const uint SampleFlagsNonSync = 0x0101_0000u;

    // ------------------------------------------------------------------ init

    /// <summary>
    /// Builds the init segment. When <paramref name="audio"/> is null the
    /// segment describes a video-only presentation.
    /// </summary>
    public static byte[] BuildInitSegment(VideoTrackConfig video, AudioConfig? audio)
    {
        var w = new BoxWriter();

        // ftyp is written before moov so a reader can identify the file before parsing the movie
        // header.
        using (w.Box("ftyp"))
        {
            w.Ascii("iso6");        // major_brand
            w.U32(0);               // minor_version
            w.Ascii("iso6");        // compatible_brands
            w.Ascii("cmfc");
            w.Ascii("mp42");
        }

        using (w.Box("moov"))
        {
            using (w.FullBox("mvhd", 0, 0))
            {
                w.U32(0);           // creation_time
                w.U32(0);           // modification_time
                w.U32(1000);        // timescale (duration is zero)
                w.U32(0);           // duration
                w.U32(0x0001_0000); // rate 1.0
                w.U16(0x0100);      // volume 1.0
                w.Zeros(10);        // reserved
                WriteMatrix(w);
                w.Zeros(24);        // pre_defined
                // One past the highest track ID in use: 2 when only video (ID 1) is written, 3
                // when audio (ID 2) is added.
                w.U32(audio is null ? 2u : 3u); // next_track_ID
            }

            // Video is always written and audio only when configured, which keeps this list in
            // step with next_track_ID above and the trex entries below.
            WriteVideoTrack(w, video);
            if (audio is not null)
            {
                WriteAudioTrack(w, audio);
            }

            // mvex marks the movie as fragmented, and each trex gives per-track defaults for
            // fields a trun leaves out, so every trak written above needs its own trex here.
            using (w.Box("mvex"))
            {
                WriteTrex(w, VideoTrackId);
                if (audio is not null)
                {
                    WriteTrex(w, AudioTrackId);
                }
            }
        }

        return w.ToArray();
    }

    // -------------------------------------------------------------- fragment

    /// <summary>
    /// Builds one media segment from whole access units of each track. Either
    /// list may be empty.
    /// </summary>
    public static byte[] BuildFragment(
        int sequenceNumber,
        long videoBaseTime,
        IReadOnlyList<VideoSample> video,
        long audioBaseTime,
        IReadOnlyList<AudioSample> audio,
        bool hasAudioTrack)
    {
        var w = new BoxWriter();
        // -1 means the matching trun was not written; the audio value also serves as the test for
        // whether an audio traf and audio payload exist.
        int videoDataOffsetPos = -1;
        int audioDataOffsetPos = -1;

        // The writer is new, so moofStart is 0 and data offsets measured from the moof start are
        // also file offsets within this segment.
        int moofStart = w.Position;
        using (w.Box("moof"))
        {
            using (w.FullBox("mfhd", 0, 0))
            {
                w.U32((uint)sequenceNumber);
            }

            // The video traf is always written, even for an empty list, in which case its trun has
            // sample_count 0 and no per-sample entries.
            using (w.Box("traf"))
            {
                WriteTfhd(w, VideoTrackId);
                WriteTfdt(w, videoBaseTime);
                // data_offset | duration | size | flags | composition offset
                using (w.FullBox("trun", 1, 0x000F01))
                {
                    // The trun flags 0x000F01 combine data-offset-present (0x1) with per-sample
                    // duration (0x100), size (0x200), flags (0x400) and composition offset
                    // (0x800), so each sample writes exactly those four fields in this order.
                    w.U32((uint)video.Count);        // sample_count
                    // The position of the data_offset field is recorded so it can be patched once
                    // the moof length is known.
                    videoDataOffsetPos = w.Position;
                    w.U32(0);                        // data_offset, patched below
                    foreach (VideoSample s in video)
                    {
                        w.U32((uint)s.Duration);
                        w.U32((uint)s.Data.Length);
                        // Keyframes get the sync flags and all other samples the non-sync flags,
                        // which is how players find random-access points.
                        w.U32(s.IsKeyframe ? SampleFlagsSync : SampleFlagsNonSync);
                        // version 1 -> composition time offsets are signed
                        w.U32((uint)s.CompositionOffset);
                    }
                }
            }

            // An audio traf, offset and payload appear only when the presentation has an audio
            // track and this fragment carries audio; if hasAudioTrack is false, the audio list is
            // ignored even when it is non-empty.
            if (hasAudioTrack && audio.Count > 0)
            {
                using (w.Box("traf"))
                {
                    WriteTfhd(w, AudioTrackId);
                    WriteTfdt(w, audioBaseTime);
                    // data_offset | duration | size
                    using (w.FullBox("trun", 0, 0x000301))
                    {
                        // The audio trun flags 0x000301 carry only duration and size, so audio
                        // samples take their flags from the trex default of 0.
                        w.U32((uint)audio.Count);
                        audioDataOffsetPos = w.Position;
                        w.U32(0);
                        foreach (AudioSample s in audio)
                        {
                            w.U32((uint)s.Duration);
                            w.U32((uint)s.Data.Length);
                        }
                    }
                }
            }
        }

        // The moof scope has closed, so its size is already patched and Position sits just past
        // it.
        int moofSize = w.Position - moofStart;
        int videoBytes = video.Sum(s => s.Data.Length);
        // Audio bytes are counted only when an audio traf was written, which keeps the mdat size
        // equal to the payload appended below.
        int audioBytes = audioDataOffsetPos >= 0 ? audio.Sum(s => s.Data.Length) : 0;

        // data_offset is relative to the start of moof. The video track's
        // samples come first within mdat, so they sit after mdat's 8 byte
        // header; the audio track's samples follow the video track's.
        w.PatchU32(videoDataOffsetPos, (uint)(moofSize + 8));
        // Example: a 300 byte moof with 4000 bytes of video gives a video data_offset of 308 and
        // an audio data_offset of 4308.
        if (audioDataOffsetPos >= 0)
        {
            w.PatchU32(audioDataOffsetPos, (uint)(moofSize + 8 + videoBytes));
        }

        // mdat is written by hand rather than through Box because its size is known up front: 8
        // header bytes plus every payload byte, e.g. 8 + 4000 + 600 = 4608.
        w.U32((uint)(8 + videoBytes + audioBytes));
        w.Ascii("mdat");
        // Payload order must match the patched offsets: all video samples, then all audio samples,
        // each in list order.
        foreach (VideoSample s in video)
        {
            w.Bytes(s.Data);
        }

        if (audioDataOffsetPos >= 0)
        {
            foreach (AudioSample s in audio)
            {
                w.Bytes(s.Data);
            }
        }

        return w.ToArray();
    }

    // ------------------------------------------------------------- tracks

    private static void WriteVideoTrack(BoxWriter w, VideoTrackConfig video)
    {
        // Boxes nest as trak, mdia, minf, stbl. The media timescale is 90 kHz, so the tfdt base
        // time and the sample durations in fragments are counted in those ticks.
        using (w.Box("trak"))
        {
            WriteTkhd(w, VideoTrackId, isAudio: false, video.Width, video.Height);
            using (w.Box("mdia"))
            {
                WriteMdhd(w, VideoTimescale);
                WriteHdlr(w, "vide", "VideoHandler");
                using (w.Box("minf"))
                {
                    // The video media header carries flags 1, with graphics mode and colour left
                    // zero.
                    using (w.FullBox("vmhd", 0, 1))
                    {
                        w.Zeros(8); // graphicsmode + opcolor
                    }

                    WriteDinf(w);
                    using (w.Box("stbl"))
                    {
                        using (w.FullBox("stsd", 0, 0))
                        {
                            w.U32(1);
                            // The single stsd entry declares HEVC video, and its hvcC child holds
                            // the decoder configuration copied byte for byte from video.HvcC.
                            using (w.Box("hvc1"))
                            {
                                w.Zeros(6);         // reserved
                                w.U16(1);           // data_reference_index
                                w.Zeros(16);        // pre_defined + reserved
                                // Here width and height are cut to 16 bit integers, while tkhd
                                // carries them as 16.16 fixed point.
                                w.U16((ushort)video.Width);
                                w.U16((ushort)video.Height);
                                w.U32(0x0048_0000); // horizresolution 72 dpi
                                w.U32(0x0048_0000); // vertresolution 72 dpi
                                w.U32(0);           // reserved
                                w.U16(1);           // frame_count
                                w.Zeros(32);        // compressorname
                                w.U16(0x0018);      // depth 24
                                w.U16(0xFFFF);      // pre_defined
                                using (w.Box("hvcC"))
                                {
                                    w.Bytes(video.HvcC);
                                }
                            }
                        }

                        WriteEmptySampleTables(w);
                    }
                }
            }
        }
    }

    private static void WriteAudioTrack(BoxWriter w, AudioConfig audio)
    {
        using (w.Box("trak"))
        {
            WriteTkhd(w, AudioTrackId, isAudio: true, width: 0, height: 0);
            using (w.Box("mdia"))
            {
                // The audio timescale equals the sample rate, so audio durations and tfdt times
                // count samples; for example, 1024 samples at 48000 Hz last 1024 ticks.
                WriteMdhd(w, audio.SampleRate);
                WriteHdlr(w, "soun", "SoundHandler");
                using (w.Box("minf"))
                {
                    using (w.FullBox("smhd", 0, 0))
                    {
                        w.Zeros(4); // balance + reserved
                    }

                    WriteDinf(w);
                    using (w.Box("stbl"))
                    {
                        using (w.FullBox("stsd", 0, 0))
                        {
                            w.U32(1);
                            // The sample entry's type comes from the config and must be exactly
                            // four ASCII characters to keep the box header at 8 bytes.
                            using (w.Box(audio.SampleEntryType))
                            {
                                w.Zeros(6);                 // reserved
                                w.U16(1);                   // data_reference_index
                                w.Zeros(8);                 // reserved[2]
                                // Channel count, then a fixed 16 bit sample size. The sample rate
                                // that follows is shifted into 16.16 form, so 48000 becomes
                                // 0xBB800000, and the uint cast keeps the bits that the int shift
                                // wrapped into the sign.
                                w.U16((ushort)audio.Channels);
                                w.U16(16);                  // samplesize
                                w.Zeros(4);                 // reserved
                                // samplerate is 16.16 fixed point
                                w.U32((uint)(audio.SampleRate << 16));
                                // ConfigBox is appended raw inside the sample entry, so it must
                                // already be a complete box with its own size and type header.
                                w.Bytes(audio.ConfigBox);
                            }
                        }

                        WriteEmptySampleTables(w);
                    }
                }
            }
        }
    }

    private static void WriteTkhd(BoxWriter w, int trackId, bool isAudio, int width, int height)
    {
        // tkhd flags 0x03 set track_enabled and track_in_movie; the duration stays 0 because
        // samples arrive only in fragments.
        using (w.FullBox("tkhd", 0, 0x03)) // enabled | in_movie
        {
            w.U32(0);                 // creation_time
            w.U32(0);                 // modification_time
            w.U32((uint)trackId);
            w.U32(0);                 // reserved
            w.U32(0);                 // duration
            w.Zeros(8);               // reserved
            w.U16(0);                 // layer
            w.U16(0);                 // alternate_group
            // Volume is 1.0 in 8.8 fixed point (0x0100) for audio and 0 for video.
            w.U16(isAudio ? (ushort)0x0100 : (ushort)0); // volume
            w.U16(0);                 // reserved
            WriteMatrix(w);
            // Example: a width of 1920 is stored as 0x07800000; audio passes 0 for both
            // dimensions.
            w.U32((uint)(width << 16));  // width (16.16)
            w.U32((uint)(height << 16)); // height (16.16)
        }
    }

    private static void WriteMdhd(BoxWriter w, int timescale)
    {
        using (w.FullBox("mdhd", 0, 0))
        {
            w.U32(0);        // creation_time
            w.U32(0);        // modification_time
            w.U32((uint)timescale);
            w.U32(0);        // duration
            w.U16(0x55C4);   // language 'und'
            w.U16(0);        // pre_defined
        }
    }

    private static void WriteHdlr(BoxWriter w, string handlerType, string name)
    {
        using (w.FullBox("hdlr", 0, 0))
        {
            w.U32(0);            // pre_defined
            w.Ascii(handlerType);
            w.Zeros(12);         // reserved
            // The handler name ends with a zero byte, which marks the end of the string.
            w.Bytes(Encoding.ASCII.GetBytes(name));
            w.Bytes(new byte[] { 0 });
        }
    }

    private static void WriteDinf(BoxWriter w)
    {
        // Self-contained media: the media data lives in this same file.
        using (w.Box("dinf"))
        {
            using (w.FullBox("dref", 0, 0))
            {
                w.U32(1);
                // With the self-contained flag set, no location string follows, so the box body
                // stays empty.
                using (w.FullBox("url ", 0, 0x01)) // 0x01 = self-contained
                {
                }
            }
        }
    }

    /// <summary>
    /// Empty sample tables. These are mandatory in <c>moov</c> but carry no
    /// information in a fragmented file - every sample lives inside a
    /// <c>moof</c>.
    /// </summary>
    private static void WriteEmptySampleTables(BoxWriter w)
    {
        using (w.FullBox("stts", 0, 0)) { w.U32(0); }
        using (w.FullBox("stsc", 0, 0)) { w.U32(0); }
        // stsz holds a sample_size and a sample_count, hence two zero fields; the other three hold
        // only an entry count.
        using (w.FullBox("stsz", 0, 0)) { w.U32(0); w.U32(0); }
        using (w.FullBox("stco", 0, 0)) { w.U32(0); }
    }

    private static void WriteTrex(BoxWriter w, int trackId)
    {
        // Description index 1 points at the single stsd entry. The zero defaults leave durations
        // and sizes to each trun, and audio runs, which write no per-sample flags, fall back to
        // flags 0.
        using (w.FullBox("trex", 0, 0))
        {
            w.U32((uint)trackId);
            w.U32(1);  // default_sample_description_index
            w.U32(0);  // default_sample_duration
            w.U32(0);  // default_sample_size
            w.U32(0);  // default_sample_flags
        }
    }

    private static void WriteTfhd(BoxWriter w, int trackId)
    {
        // default-base-is-moof: the simplest self-contained addressing mode.
        using (w.FullBox("tfhd", 0, 0x020000))
        {
            // Flag 0x020000 is default-base-is-moof, which makes trun data offsets relative to the
            // start of the enclosing moof, as BuildFragment assumes; no other optional tfhd fields
            // follow the track ID.
            w.U32((uint)trackId);
        }
    }

    private static void WriteTfdt(BoxWriter w, long baseMediaDecodeTime)
    {
        // Version 1 stores a 64 bit decode time, so long runs at 90 kHz do not wrap; a negative
        // base time is clamped to 0 before the unsigned cast.
        using (w.FullBox("tfdt", 1, 0))
        {
            w.U64((ulong)Math.Max(0, baseMediaDecodeTime));
        }
    }

    private static void WriteMatrix(BoxWriter w)
    {
        // Identity transform: the two scale entries are 1.0 in 16.16 fixed point and the last
        // entry is 1.0 in 2.30 fixed point (0x40000000).
        uint[] matrix =
        {
            0x0001_0000, 0, 0,
            0, 0x0001_0000, 0,
            0, 0, 0x4000_0000,
        };
        foreach (uint v in matrix)
        {
            w.U32(v);
        }
    }

    /// <summary>
    /// Writes nested ISO BMFF boxes. A box's 32 bit size field is back-patched
    /// when its scope disposes, so callers simply open boxes in order and close
    /// them by leaving a <c>using</c> block - the file mirrors the box tree.
    /// </summary>
    private sealed class BoxWriter
    {
        /// <summary>
        /// All output goes to one growable stream, and _scratch is reused for every big-endian
        /// field, so an instance belongs to one caller at a time.
        /// </summary>
        private readonly MemoryStream _stream = new();
        private readonly byte[] _scratch = new byte[8];

        public int Position => (int)_stream.Position;

        /// <summary>
        /// Opens a box. Its size is back-patched when the returned scope is
        /// disposed.
        /// </summary>
        public BoxScope Box(string type)
        {
            // The type must be exactly four ASCII characters (hence "url " with its trailing
            // space) so the header stays 8 bytes and size patching stays correct.
            int start = Position;
            U32(0); // size placeholder
            Ascii(type);
            return new BoxScope(this, start);
        }

        public BoxScope FullBox(string type, byte version, uint flags)
        {
            BoxScope scope = Box(type);
            // The version fills the top byte and the flags the low 24 bits, with higher flag bits
            // masked off; version 1 with flags 0x000F01 becomes 0x01000F01.
            U32(((uint)version << 24) | (flags & 0x00FF_FFFF));
            return scope;
        }

        public void U16(ushort value)
        {
            BinaryPrimitives.WriteUInt16BigEndian(_scratch, value);
            _stream.Write(_scratch, 0, 2);
        }

        public void U32(uint value)
        {
            BinaryPrimitives.WriteUInt32BigEndian(_scratch, value);
            _stream.Write(_scratch, 0, 4);
        }

        public void U64(ulong value)
        {
            BinaryPrimitives.WriteUInt64BigEndian(_scratch, value);
            _stream.Write(_scratch, 0, 8);
        }

        public void Ascii(string value) => _stream.Write(Encoding.ASCII.GetBytes(value));

        public void Bytes(System.ReadOnlySpan<byte> value) => _stream.Write(value);

        public void Zeros(int count)
        {
            for (int i = 0; i < count; i++)
            {
                _stream.WriteByte(0);
            }
        }

        /// <summary>
        /// GetBuffer exposes the stream's own array, so the patch edits already written bytes in
        /// place without moving Position; the position must lie inside data already written.
        /// </summary>
        public void PatchU32(int position, uint value) =>
            BinaryPrimitives.WriteUInt32BigEndian(_stream.GetBuffer().AsSpan(position, 4), value);

        /// <summary>
        /// Only the bytes written are copied, not the buffer's spare capacity.
        /// </summary>
        public byte[] ToArray() => _stream.ToArray();

        /// <summary>
        /// Patches a box's size once its content has been written. <c>size</c>
        /// counts the whole box including this 8 byte header.
        /// </summary>
        public readonly struct BoxScope : System.IDisposable
        {
            private readonly BoxWriter _writer;
            private readonly int _start;

            public BoxScope(BoxWriter writer, int start)
            {
                _writer = writer;
                _start = start;
            }

            /// <summary>
            /// Size runs from the placeholder to the current end, so inner scopes must close before
            /// outer ones, which nested using blocks ensure; a box with 12 content bytes patches
            /// size 20.
            /// </summary>
            public void Dispose() =>
                _writer.PatchU32(_start, (uint)(_writer.Position - _start));
        }
    }
}
