/*
 * Channel byte order of 32-bit four-channel pixels in a frame.
 */
namespace ObsaNo.Media.Backends;

internal enum MediaFramePixelFormat
{
    Bgra32,
    Rgba32
}
