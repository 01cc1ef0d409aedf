/*
 * A stream entry that belongs to a playlist through PlaylistId. A null ChannelGroupId leaves it
 * without a group, and its tags link through ChannelTag rows.
 */
using ObsaNo.DTO.Enums;
using ObsaNo.DTO.Interfaces;

namespace ObsaNo.DTO.Models.Entities;

public class Channel : IIdentifier
{
	public int Id { get; set; }
	public int PlaylistId { get; set; }
	public string Name { get; set; } = string.Empty;
	public string Url { get; set; } = string.Empty;
	public string? LogoUrl { get; set; }
	public VideoQuality VideoQuality { get; set; }
	public Visibility Visibility { get; set; }
	public int? ChannelGroupId { get; set; }
	public List<ChannelTag> ChannelTags { get; set; } = [];
}
