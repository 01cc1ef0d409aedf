/*
 * Maps an authentication reply's user_info and server_info JSON objects onto two typed records.
 */
using System.Text.Json.Serialization;

namespace ObsaNo.DTO.Models.Xtreme;

public record AuthenticationResponse(
	[property: JsonPropertyName("user_info")] UserInfo UserInfo,
	[property: JsonPropertyName("server_info")] ServerInfo ServerInfo
);
