/*
 * One row of the channel list: a single channel or a group of channels, told apart by IsGroup and
 * keyed by RowKey. The grid sorts on these members by name.
 */
using System.ComponentModel;
using ObsaNo.DTO.Enums;
using ObsaNo.DTO.Interfaces;
using ObsaNo.UI.ViewModels.Entities;

namespace ObsaNo.UI.Interfaces.Common;

public interface IChannelListItem : IIdentifier, INotifyPropertyChanged
{
    string RowKey { get; }
    bool IsGroup { get; }
    string Name { get; }
    VideoQuality VideoQuality { get; }
    VideoQuality MinVideoQuality { get; }
    bool HasQualityRange { get; }
    Visibility Visibility { get; }
    int ChannelCount { get; }
    ChannelViewModel PlaybackChannel { get; }
    IReadOnlyCollection<ChannelViewModel> Channels { get; }
}
