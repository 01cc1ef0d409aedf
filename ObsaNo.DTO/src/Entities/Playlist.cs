/*
 * A channel source whose location is read as M3U or Xtreme Codes, with optional credentials, the
 * date it was added and a nullable last channel refresh.
 */
using ObsaNo.DTO.Enums;
using ObsaNo.DTO.Interfaces;

namespace ObsaNo.DTO.Models.Entities;

public class Playlist : IIdentifier
{
	public int Id { get; set; }
	public string Name { get; set; } = string.Empty;
	public string Source { get; set; } = string.Empty;
	public PlaylistSourceType SourceType { get; set; }
	public string? Username { get; set; }
	public string? Password { get; set; }
	public DateTime DateAdded { get; set; }
	public DateTime? DateChannelsLastUpdated { get; set; }
}
