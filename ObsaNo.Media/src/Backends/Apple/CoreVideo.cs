/*
 * Direct P/Invoke bindings into the system CoreVideo framework for reading pixel buffer memory:
 * lock a buffer, read its base address, row stride and size, then unlock and release it.
 */
using System.Runtime.InteropServices;

namespace ObsaNo.Media.Backends.Apple;

internal static class CoreVideo
{
    /// <summary>
    /// Pixel format code for packed 32-bit BGRA buffers.
    /// </summary>
    public const uint kCVPixelFormatType_32BGRA = 1111970369;
    /// <summary>
    /// Read-only lock flag; CoreVideo expects the same flags on the matching unlock call.
    /// </summary>
    public const ulong kCVPixelBufferLock_ReadOnly = 1;

    /// <summary>
    /// Returns a CVReturn status, zero on success; the base address is only valid between lock and
    /// unlock.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreVideo.framework/CoreVideo", EntryPoint = "CVPixelBufferLockBaseAddress")]
    public static extern int CVPixelBufferLockBaseAddress(nint pixelBuffer, ulong lockFlags);

    [DllImport("/System/Library/Frameworks/CoreVideo.framework/CoreVideo", EntryPoint = "CVPixelBufferUnlockBaseAddress")]
    public static extern int CVPixelBufferUnlockBaseAddress(nint pixelBuffer, ulong unlockFlags);

    [DllImport("/System/Library/Frameworks/CoreVideo.framework/CoreVideo", EntryPoint = "CVPixelBufferGetBaseAddress")]
    public static extern nint CVPixelBufferGetBaseAddress(nint pixelBuffer);

    /// <summary>
    /// Row stride can exceed width times four because of padding, so step rows by this value.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreVideo.framework/CoreVideo", EntryPoint = "CVPixelBufferGetBytesPerRow")]
    public static extern nuint CVPixelBufferGetBytesPerRow(nint pixelBuffer);

    [DllImport("/System/Library/Frameworks/CoreVideo.framework/CoreVideo", EntryPoint = "CVPixelBufferGetWidth")]
    public static extern nuint CVPixelBufferGetWidth(nint pixelBuffer);

    [DllImport("/System/Library/Frameworks/CoreVideo.framework/CoreVideo", EntryPoint = "CVPixelBufferGetHeight")]
    public static extern nuint CVPixelBufferGetHeight(nint pixelBuffer);

    [DllImport("/System/Library/Frameworks/CoreVideo.framework/CoreVideo", EntryPoint = "CVPixelBufferRelease")]
    public static extern void CVPixelBufferRelease(nint pixelBuffer);
}
