/*
 * Templated control holding one VideoQuality styled property and no logic, so its template decides
 * how the quality appears.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using ObsaNo.DTO.Enums;


namespace ObsaNo.UI.Views.UserControls
{
    public class VideoQualityBadge : TemplatedControl
    {
        /// <summary>
        /// Defaults to VideoQuality's zero value, is not inherited, and binds one-way.
        /// </summary>
        public static readonly StyledProperty<VideoQuality> QualityProperty =
    AvaloniaProperty.Register<VideoQualityBadge, VideoQuality>(
        nameof(Quality),
        default,
        false,
        BindingMode.OneWay);

        public VideoQuality Quality
        {
            get => GetValue(QualityProperty);
            set => SetValue(QualityProperty, value);
        }

    }
}
