/*
 * Contract for backends exposing a seekable live window and live-edge offset.
 */
namespace ObsaNo.Media.Backends;

internal interface ILiveTimeline
{
    bool IsLive { get; }
    TimeSpan BehindLive { get; }
    TimeSpan LiveWindow { get; }
    void SeekToLive();
    void SeekBehindLive(TimeSpan behindLive);
}
