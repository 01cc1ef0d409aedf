/*
 * Gives a consumer one decoded frame's pixel pointer and layout while the creator holds a lock on
 * a shared gate object; disposing the lease releases that lock.
 */
using System;
using System.Threading;

namespace ObsaNo.Media.Backends;

internal readonly struct MediaFrameLease : IDisposable
{
    private readonly object _frameGate;

    public MediaFrameLease(
        object frameGate,
        nint data,
        int width,
        int height,
        int stride,
        MediaFramePixelFormat pixelFormat,
        long sequence)
    {
        _frameGate = frameGate;
        Data = data;
        Width = width;
        Height = height;
        Stride = stride;
        PixelFormat = pixelFormat;
        Sequence = sequence;
    }

    public nint Data { get; }
    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public MediaFramePixelFormat PixelFormat { get; }

    /// <summary>Increments for every decoded visual update. Re-presenting a frame never changes this.</summary>
    public long Sequence { get; }

    /// <summary>
    /// Monitor.Exit must run on the thread that entered the gate, so each lease must be disposed
    /// exactly once, on the thread that acquired it.
    /// </summary>
    public void Dispose() => Monitor.Exit(_frameGate);
}
