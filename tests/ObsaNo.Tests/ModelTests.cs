/*
 * Checks that API action names go out in snake case, and that VideoQualityResolver maps a height
 * to the nearest quality and null to Unknown, with FUHD comparing above SD.
 */
using ObsaNo.Common.Extensions;
using ObsaNo.DTO.Enums;
using ObsaNo.Services;
using ObsaNo.XtremeApi.Enum;

namespace ObsaNo.Tests;

public class ModelTests
{
    [Fact]
    public void ActionNamesAreSentInSnakeCase()
    {
        Assert.Equal("get_live_categories", XtremeApiActions.GetLiveCategories.ToSnakeCase());
    }

    [Fact]
    public void HeightsResolveToTheNearestQualityAndNothingToUnknown()
    {
        VideoQualityResolver resolver = new();

        Assert.Equal(VideoQuality.HD, resolver.ResolveFromHeight(720));
        Assert.Equal(VideoQuality.FHD, resolver.ResolveFromHeight(1000));
        Assert.Equal(VideoQuality.Unknown, resolver.ResolveFromHeight(null));
        Assert.True(VideoQuality.FUHD > VideoQuality.SD);
    }
}
