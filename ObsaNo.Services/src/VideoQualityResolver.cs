/*
 * Maps a pixel height to the VideoQuality whose nominal height is nearest, and returns the enum
 * default for a null or zero height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObsaNo.DTO.Enums;
using ObsaNo.Services.Interfaces;

namespace ObsaNo.Services;

public sealed class VideoQualityResolver : IVideoQualityResolver
{
    private static readonly IReadOnlyDictionary<VideoQuality, int> Heights = new Dictionary<VideoQuality, int>
    {
        { VideoQuality.DVD, 144 },
        { VideoQuality.Cable, 240 },
        { VideoQuality.LQ, 360 },
        { VideoQuality.SD, 480 },
        { VideoQuality.HD, 720 },
        { VideoQuality.FHD, 1080 },
        { VideoQuality.QHD, 1440 },
        { VideoQuality.UHD, 2160 },
        { VideoQuality.FUHD, 4320 },
    };

    public VideoQuality ResolveFromHeight(uint? height)
    {
        if (height is null or <= 0) return default;

        // Picks the entry with the smallest absolute difference, so 1000 maps to FHD (80 away)
        // rather than HD (280 away), and 5000 maps to FUHD.
        return Heights.OrderBy(kvp => Math.Abs((int)height.Value - kvp.Value))
            .First()
            .Key;
    }
}
