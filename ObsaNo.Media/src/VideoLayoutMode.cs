/*
 * How video is scaled into its display area; Fit is the default.
 */
namespace ObsaNo.Media;

public enum VideoLayoutMode
{
    Fit,
    Fill,
    Panoramic
}
