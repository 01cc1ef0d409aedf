/*
 * Immutable user preferences: hidden-channel visibility, an accent color, and the channels page's
 * saved search, sort, selection and list view.
 */
using ObsaNo.DTO.Enums;

namespace ObsaNo.DTO.Models;

/// <summary>
/// Only ShowHiddenChannels is required; the rest default to null, false or ChannelsAndGroups.
/// </summary>
public record Settings(
	bool ShowHiddenChannels,
	string? AccentColor = null,
	string? ChannelsPage_SearchText = null,
	string? ChannelsPage_SortProperty = null,
	bool ChannelsPage_SortDescending = false,
	int? ChannelsPage_SelectedChannelId = null,
	ChannelListContent ChannelsPage_ListContent = ChannelListContent.ChannelsAndGroups
);
