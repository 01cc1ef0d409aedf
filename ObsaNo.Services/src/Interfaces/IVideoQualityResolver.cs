/*
 * Contract mapping an optional video height to a quality category.
 */
using ObsaNo.DTO.Enums;

namespace ObsaNo.Services.Interfaces;

public interface IVideoQualityResolver
{
    VideoQuality ResolveFromHeight(uint? height);
}
