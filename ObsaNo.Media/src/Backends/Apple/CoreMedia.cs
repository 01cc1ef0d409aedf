/*
 * Managed copies of CoreMedia's rational time value and time range, laid out in sequence so they
 * can pass by value across native calls, with conversion to and from seconds.
 */
using System;
using System.Runtime.InteropServices;

namespace ObsaNo.Media.Backends.Apple;

[StructLayout(LayoutKind.Sequential)]
internal struct CMTime
{
    public long Value;
    public int Timescale;
    public uint Flags;
    public long Epoch;

    private const uint ValidFlag = 0x1;
    private const uint IndefiniteFlag = 0x10;

    public readonly bool IsNumeric => (Flags & ValidFlag) != 0 && (Flags & IndefiniteFlag) == 0 && Timescale > 0;

    /// <summary>
    /// Seconds is NaN for any non-numeric time, and the NaN carries through EndSeconds in a time
    /// range.
    /// </summary>
    public readonly double Seconds => IsNumeric ? Value / (double)Timescale : double.NaN;

    public static CMTime FromSeconds(double seconds)
    {
        // Timescale 600 with rounding: 1.5 s becomes Value 900, and anything finer than 1/600 s is
        // rounded away.
        const int scale = 600;
        return new CMTime
        {
            Value = (long)Math.Round(seconds * scale),
            Timescale = scale,
            Flags = ValidFlag,
            Epoch = 0,
        };
    }

    public static CMTime Zero => new() { Value = 0, Timescale = 1, Flags = ValidFlag, Epoch = 0 };
}

[StructLayout(LayoutKind.Sequential)]
internal struct CMTimeRange
{
    public CMTime Start;
    public CMTime Duration;

    public readonly double EndSeconds => Start.Seconds + Duration.Seconds;
}
