/*
 * Which of channels and groups a channel list shows.
 */
namespace ObsaNo.DTO.Enums;

public enum ChannelListContent
{
	ChannelsAndGroups,
	ChannelsOnly,
	GroupsOnly
}
