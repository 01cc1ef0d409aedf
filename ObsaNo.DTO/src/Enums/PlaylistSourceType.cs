/*
 * Playlist formats; the Description values are their names for display.
 */
using System.ComponentModel;

namespace ObsaNo.DTO.Enums;

public enum PlaylistSourceType
{
	[Description("M3U")]
	M3u,
	[Description("Xtreme Codes")]
	Xtreme
}
