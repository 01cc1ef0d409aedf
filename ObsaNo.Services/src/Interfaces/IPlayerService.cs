/*
 * Contract for issuing channel-change requests and observing them as a stream of ids.
 */
using System;

namespace ObsaNo.Services.Interfaces;

public interface IPlayerService
{
    IObservable<int> ChangeChannelRequests { get; }

    void ChangeChannel(int channelId);
}
