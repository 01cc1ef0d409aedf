/*
 * Output segment container: MPEG transport stream or fragmented MP4.
 */
namespace ObsaNo.Media.Streaming;

internal enum SegmentFormat { MpegTs, Fmp4 }
