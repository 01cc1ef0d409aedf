/*
 * Server details from an Xtreme Codes JSON reply; the port and protocol arrive as strings.
 */
using System.Text.Json.Serialization;

namespace ObsaNo.DTO.Models.Xtreme;

public record ServerInfo(
	[property: JsonPropertyName("url")] string Url,
	[property: JsonPropertyName("port")] string Port,
	[property: JsonPropertyName("server_protocol")] string ServerProtocol
);
