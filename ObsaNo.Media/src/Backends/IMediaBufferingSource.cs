/*
 * Lets a backend report whether it is currently buffering media.
 */
namespace ObsaNo.Media.Backends;

internal interface IMediaBufferingSource
{
    bool IsBuffering { get; }
}
