/*
 * A join row that links one channel to one tag; the navigations may be null.
 */
using ObsaNo.DTO.Interfaces;

namespace ObsaNo.DTO.Models.Entities;

public class ChannelTag : IIdentifier
{
	public int Id { get; set; }
	public int ChannelId { get; set; }
	public Channel? Channel { get; set; }
	public int TagId { get; set; }
	public Tag? Tag { get; set; }
}
