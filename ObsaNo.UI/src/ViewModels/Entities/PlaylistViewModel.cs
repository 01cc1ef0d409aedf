/*
 * Holds a stored playlist's details for display and exposes its channels as a read-only collection
 * drawn from a shared channel view-model cache. The constructor sets up the channel binding once,
 * and ParseModel later copies each field from a Playlist model. Every generated property has a
 * private setter, so outside code changes them only through ParseModel.
 */
using ObsaNo.DTO.Enums;
using ObsaNo.DTO.Interfaces;
using ObsaNo.DTO.Models.Entities;
using ObsaNo.UI.Helpers;
using ObsaNo.UI.Interfaces.Common;
using System;
using System.Collections.ObjectModel;

namespace ObsaNo.UI.ViewModels.Entities;

public partial class PlaylistViewModel : ReactiveUI.ReactiveObject, ISerializableViewModel<Playlist>, IIdentifier
{
    [ReactiveUI.SourceGenerators.Reactive(SetModifier = ReactiveUI.SourceGenerators.AccessModifier.Private)]
    private ReadOnlyObservableCollection<ChannelViewModel> _channels;
    [ReactiveUI.SourceGenerators.Reactive(SetModifier = ReactiveUI.SourceGenerators.AccessModifier.Private)]
    private DateTime _dateAdded;
    [ReactiveUI.SourceGenerators.Reactive(SetModifier = ReactiveUI.SourceGenerators.AccessModifier.Private)]
    private DateTime? _dateChannelsLastUpdated;
    [ReactiveUI.SourceGenerators.Reactive(SetModifier = ReactiveUI.SourceGenerators.AccessModifier.Private)]
    private int _id;
    [ReactiveUI.SourceGenerators.Reactive(SetModifier = ReactiveUI.SourceGenerators.AccessModifier.Private)]
    private string _name;
    [ReactiveUI.SourceGenerators.Reactive(SetModifier = ReactiveUI.SourceGenerators.AccessModifier.Private)]
    private string _password;
    [ReactiveUI.SourceGenerators.Reactive(SetModifier = ReactiveUI.SourceGenerators.AccessModifier.Private)]
    private string _source;
    [ReactiveUI.SourceGenerators.Reactive(SetModifier = ReactiveUI.SourceGenerators.AccessModifier.Private)]
    private PlaylistSourceType _sourceType;
    [ReactiveUI.SourceGenerators.Reactive(SetModifier = ReactiveUI.SourceGenerators.AccessModifier.Private)]
    private string _username;

    public PlaylistViewModel(ISerializableViewModelCache<ChannelViewModel> channelSerializableViewModelCache)
    {
        // Passes the shared channel items, this playlist and each channel's PlaylistId to
        // BindOneToMany, which fills _channels through the out parameter; this runs before
        // ParseModel, so Id is still 0 here.
        channelSerializableViewModelCache
            .Items
            .BindOneToMany(this, c => c.PlaylistId, out _channels);
    }

    public void ParseModel(Playlist model)
    {
        // Copies field by field with no null checks; each assignment goes through a generated
        // setter, so each changed value raises its own change notification.
        Id = model.Id;
        Name = model.Name;
        SourceType = model.SourceType;
        Source = model.Source;
        Username = model.Username;
        Password = model.Password;
        DateAdded = model.DateAdded;
        DateChannelsLastUpdated = model.DateChannelsLastUpdated;
    }
}
