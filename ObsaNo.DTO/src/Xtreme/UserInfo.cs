/*
 * Account details in an Xtreme Codes reply: the name, the status text and the allowed output
 * formats, mapped from snake_case JSON keys.
 */
using System.Text.Json.Serialization;

namespace ObsaNo.DTO.Models.Xtreme;

public record UserInfo(
	[property: JsonPropertyName("username")] string Username,
	[property: JsonPropertyName("status")] string Status,
	[property: JsonPropertyName("allowed_output_formats")] List<string> AllowedOutputFormats
);
