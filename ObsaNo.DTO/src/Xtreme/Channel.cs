/*
 * Channel entry read from JSON by snake_case field names, carrying its stream, icon, EPG and
 * category data.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ObsaNo.DTO.Models.Xtreme;

/// <summary>
/// Id is bound to the JSON num field, not to stream_id; category_id stays a string while
/// category_ids is a list of ints, and is_adult is an int rather than a bool.
/// </summary>
public record Channel(
	[property: JsonPropertyName("num")] int Id,
	[property: JsonPropertyName("name")] string Name,
	[property: JsonPropertyName("stream_type")] string StreamType,
	[property: JsonPropertyName("stream_id")] int StreamId,
	[property: JsonPropertyName("stream_icon")] string StreamIcon,
	[property: JsonPropertyName("epg_channel_id")] string EpgChannelId,
	[property: JsonPropertyName("added")] string Added,
	[property: JsonPropertyName("is_adult")] int IsAdult,
	[property: JsonPropertyName("category_id")] string CategoryId,
	[property: JsonPropertyName("category_ids")] List<int> CategoryIds,
	[property: JsonPropertyName("custom_sid")] string CustomSid,
	[property: JsonPropertyName("direct_source")] string DirectSource
);
