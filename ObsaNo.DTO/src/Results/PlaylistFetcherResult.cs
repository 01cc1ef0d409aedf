/*
 * The channels and tags one playlist fetch produced; both lists start empty.
 */
using ObsaNo.DTO.Models.Entities;

namespace ObsaNo.DTO.Models.Results;

public class PlaylistFetcherResult
{
	public List<Channel> Channels { get; set; } = [];
	public List<Tag> Tags { get; set; } = [];
}
