using System;
using System.Reactive.Subjects;
using ObsaNo.Services.Interfaces;

namespace ObsaNo.Services;

public class PlayerService : IPlayerService, IDisposable
{
    private readonly Subject<int> _play = new();

    public void Dispose()
    {
        _play.OnCompleted();
        _play.Dispose();
    }

    public void ChangeChannel(int channelId)
    {
        _play.OnNext(channelId);
    }

    public IObservable<int> ChangeChannelRequests => _play;
}
