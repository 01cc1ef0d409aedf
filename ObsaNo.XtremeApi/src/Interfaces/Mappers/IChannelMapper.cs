/*
 * Contract for turning fetched channels and their categories into the entity channels and tags of
 * one playlist result.
 */
using ObsaNo.DTO.Models.Entities;
using ObsaNo.DTO.Models.Results;
using Channel = ObsaNo.DTO.Models.Xtreme.Channel;
using Category = ObsaNo.DTO.Models.Xtreme.Category;

namespace ObsaNo.XtremeApi.Interfaces.Mappers;

public interface IChannelMapper
{
	PlaylistFetcherResult ParseChannels(IList<Channel> channels, IList<Category> categories);
}
