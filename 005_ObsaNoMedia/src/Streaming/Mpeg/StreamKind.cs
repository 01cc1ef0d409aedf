namespace ObsaNo.Media.Streaming.Mpeg;

internal enum StreamKind
{
    Unknown,
    H264,
    Hevc,
    Mpeg2Video,
    Aac,
    Ac3,
    Eac3,
    MpegAudio
}
