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
        { VideoQuality._144p, 144 },
        { VideoQuality._240p, 240 },
        { VideoQuality._360p, 360 },
        { VideoQuality._480p, 480 },
        { VideoQuality._720p, 720 },
        { VideoQuality._1080p, 1080 },
        { VideoQuality._1440p, 1440 },
        { VideoQuality._2160p, 2160 },
        { VideoQuality._4320p, 4320 },
    };

    public VideoQuality ResolveFromHeight(uint? height)
    {
        if (height is null or <= 0) return default;

        return Heights.OrderBy(kvp => Math.Abs((int)height.Value - kvp.Value))
            .First()
            .Key;
    }
}
