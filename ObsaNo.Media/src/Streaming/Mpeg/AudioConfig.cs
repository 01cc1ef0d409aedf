namespace ObsaNo.Media.Streaming.Mpeg;

/// <summary>
/// What an audio track's sample entry declares: its four-character type ("mp4a", "ac-3",
/// "ec-3"), rate, channel count and the codec's configuration box, written whole.
/// </summary>
internal sealed record AudioConfig(string SampleEntryType, int SampleRate, int Channels, byte[] ConfigBox);
