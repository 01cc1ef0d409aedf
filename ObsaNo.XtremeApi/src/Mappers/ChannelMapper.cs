/*
 * Converts API channels and categories into entity channels and tags. Each category becomes a tag
 * keyed by its id, and each channel is linked to its category's tag when that id is in the map.
 * Every channel in a category shares one Tag instance, and each tag appears once in the returned
 * list.
 */
using ObsaNo.Common.Extensions;
using ObsaNo.DTO.Models.Entities;
using ObsaNo.DTO.Models.Results;
using ObsaNo.DTO.Models.Xtreme;
using ObsaNo.XtremeApi.Interfaces.Mappers;
using Channel = ObsaNo.DTO.Models.Xtreme.Channel;

namespace ObsaNo.XtremeApi.Mappers;

public class ChannelMapper : IChannelMapper
{
	public PlaylistFetcherResult ParseChannels(IList<Channel> channels, IList<Category> categories)
	{
		// A null category list gives an empty map; duplicate category ids make ToDictionary throw.
		var tagDictionary = categories?.ToDictionary(c => c.Id, ToTag) ?? new Dictionary<string, Tag>();

		var result = channels?.Select(c => ToEntityChannel(tagDictionary, c)).ToList() ?? new List<ObsaNo.DTO.Models.Entities.Channel>();

		return new PlaylistFetcherResult
		{
			Channels = result,
			Tags = tagDictionary.Values.ToList()
		};
	}

	private Tag ToTag(Category category)
	{
		return new Tag
		{
			Name = category.CategoryName
		};
	}

	/// <summary>
	/// Url holds only the stream id as text, so stream 1234 becomes "1234" and not a full address.
	/// </summary>
	private ObsaNo.DTO.Models.Entities.Channel ToEntityChannel(IDictionary<string, Tag> tagDictionary, Channel channel)
	{
		return new ObsaNo.DTO.Models.Entities.Channel()
		{
			Name = channel.Name,
			Url = channel.StreamId.ToString(),
			// A channel whose category is listed is linked to that category's tag, which is saved
			// with the channel.
			ChannelTags = channel.CategoryId is not null && tagDictionary.TryGetValue(channel.CategoryId, out var tag)
				? [new ChannelTag { Tag = tag }]
				: []
		};
	}
}
