/*
 * The user's preferences, loaded at start and raising change notifications so pages and services can follow them.
 */
using System.ComponentModel;
using ObsaNo.Common.Interfaces;
using ObsaNo.DTO.Enums;

namespace ObsaNo.UI.Interfaces.Services;

public interface IAppSettings : INotifyPropertyChanged, IAsyncInitializer
{
    bool ShowHiddenChannels { get; set; }
    string AccentColor { get; set; }
    string ChannelsPage_SearchText { get; set; }
    string ChannelsPage_SortProperty { get; set; }
    bool ChannelsPage_SortDescending { get; set; }
    int? ChannelsPage_SelectedChannelId { get; set; }
    ChannelListContent ChannelsPage_ListContent { get; set; }
}
