/*
 * Contract for feeding raw bytes to a segmenter and marking discontinuities.
 */
namespace ObsaNo.Media.Streaming;

internal interface ILiveSegmenter
{
    void Write(ReadOnlySpan<byte> data);
    void BeginDiscontinuity();
}
