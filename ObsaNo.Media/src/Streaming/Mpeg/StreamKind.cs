/*
 * Codec of an MPEG elementary stream; the default value is Unknown.
 */
namespace ObsaNo.Media.Streaming.Mpeg;

internal enum StreamKind
{
    Unknown,
    H264,
    Hevc,
    Mpeg2Video,
    Aac,
    AacLatm,
    Ac3,
    Eac3,
    MpegAudio,
    Mp3
}
