namespace ObsaNo.DTO.Enums;

/// <summary>
/// Rises with the picture height: DVD 144p, Cable 240p, LQ 360p, SD 480p, HD 720p, FHD 1080p,
/// QHD 1440p, UHD 2160p, FUHD 4320p.
/// </summary>
public enum VideoQuality
{
	Unknown,
	DVD,
	Cable,
	LQ,
	SD,
	HD,
	FHD,
	QHD,
	UHD,
	FUHD
}
