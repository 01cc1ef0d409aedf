namespace ObsaNo.Media.Streaming.Fmp4;

/// <summary>One video sample = one HEVC access unit. DTS drives the sample order, PTS only the display timing.</summary>
internal readonly record struct VideoSample(
    long Dts,
    int CompositionOffset,
    byte[] Data,           // 4-byte length prefixes (the form a media sample inside mdat always has)
    bool IsKeyframe,
    int Duration);         // in video ticks (90 kHz)

/// <summary>One audio sample = one audio access unit; the duration is its sample count.</summary>
internal readonly record struct AudioSample(byte[] Data, int Duration);

/// <summary>
/// Everything the init segment has to promise about the video track.
/// </summary>
internal sealed record VideoTrackConfig(int Width, int Height, byte[] HvcC);
