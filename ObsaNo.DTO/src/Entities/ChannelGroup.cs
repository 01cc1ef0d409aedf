/*
 * A named group that a channel can point to through ChannelGroupId.
 */
using ObsaNo.DTO.Interfaces;

namespace ObsaNo.DTO.Models.Entities;

public class ChannelGroup : IIdentifier
{
	public int Id { get; set; }
	public string Name { get; set; } = string.Empty;
}
