/*
 * Relays channel-change requests through a subject. ChangeChannel pushes each id to the current
 * subscribers, and Dispose completes the stream before releasing the subject.
 */
using System;
using System.Reactive.Subjects;
using ObsaNo.Services.Interfaces;

namespace ObsaNo.Services;

public class PlayerService : IPlayerService, IDisposable
{
    private readonly Subject<int> _changeChannelRequests = new();

    public void Dispose()
    {
        _changeChannelRequests.OnCompleted();
        _changeChannelRequests.Dispose();
    }

    public void ChangeChannel(int channelId)
    {
        _changeChannelRequests.OnNext(channelId);
    }

    public IObservable<int> ChangeChannelRequests => _changeChannelRequests;
}
