/*
 * Category record read from JSON, whose id arrives as a string while parent_id is numeric.
 */
using System.Text.Json.Serialization;

namespace ObsaNo.DTO.Models.Xtreme;

public record Category(
	[property: JsonPropertyName("category_id")] string Id,
	[property: JsonPropertyName("category_name")] string CategoryName,
	[property: JsonPropertyName("parent_id")] int ParentId
);
