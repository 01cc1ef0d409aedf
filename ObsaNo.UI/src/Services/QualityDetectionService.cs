/*
 * Detects and stores the video quality of channels queued by id, one at a time, with a
 * notification showing progress and offering cancellation. Enqueue adds ids not already waiting.
 * When no run is active, it starts RunAsync without awaiting it. A non-null _notification marks a
 * running pass, and calls made during one only extend the queue and the total. RunAsync takes ids
 * in order and lets DetectAsync probe each channel's stream height and map it to a stored quality.
 * It pauses between channels and finally reports the counts and clears all queue state.
 */
using ObsaNo.DTO.Models.Entities;
using ObsaNo.Media.Streaming;
using ObsaNo.Services.Interfaces;
using ObsaNo.State.Interfaces;
using ObsaNo.UI.Interfaces.Services;
using ObsaNo.UI.ViewModels.Common;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ObsaNo.UI.Services;

/// <summary>
/// Checks the maximum video quality of channels that don't have a quality set yet,
/// one after the other, in the background.
/// </summary>
public class QualityDetectionService : IQualityDetectionService
{
    /// <summary>
    /// The pause is awaited with the run's token, so cancelling during it ends the run as well.
    /// </summary>
    private static readonly TimeSpan DelayBetweenChannels = TimeSpan.FromMilliseconds(500);

    private readonly IStore<Channel> _channelStore;
    private readonly IChannelUrlBuilder _channelUrlBuilder;
    private readonly ILogger<QualityDetectionService> _logger;
    private readonly INotificationService _notificationService;
    /// <summary>
    /// The channel ids that still need to be checked, in order.
    /// </summary>
    private readonly Queue<int> _queue = new();

    private readonly IVideoQualityResolver _videoQualityResolver;

    /// <summary>
    /// The channel ids in <see cref="_queue"/>, to prevent duplicates.
    /// </summary>
    private readonly HashSet<int> _queued = [];

    /// <summary>
    /// Counters for the current run; Enqueue resets them only when no run is active, so ids added
    /// mid-run grow _totalCount while earlier progress is kept.
    /// </summary>
    private int _checkedCount;
    private int _failedCount;
    /// <summary>
    /// Non-null while a run is active; Enqueue sets it before starting RunAsync and RunAsync's
    /// finally block sets it back to null.
    /// </summary>
    private NotificationViewModel? _notification;
    private int _totalCount;
    private int _updatedCount;

    public QualityDetectionService(
        ILogger<QualityDetectionService> logger,
        INotificationService notificationService,
        IStore<Channel> channelStore,
        IChannelUrlBuilder channelUrlBuilder,
        IVideoQualityResolver videoQualityResolver)
    {
        _logger = logger;
        _notificationService = notificationService;
        _channelStore = channelStore;
        _channelUrlBuilder = channelUrlBuilder;
        _videoQualityResolver = videoQualityResolver;
    }

    private async Task RunAsync(NotificationViewModel notification, CancellationToken cancellationToken)
    {
        try
        {
            while (_queue.TryDequeue(out int channelId))
            {
                // Removing the id as it leaves the queue lets the same channel be queued again
                // during this run, and it is then checked a second time.
                _queued.Remove(channelId);
                // Shown before the check starts: with 0 checked of 5 it reads "Checking quality 1
                // of 5" and the bar stands at 0 of 5.
                UpdateProgress();

                // DetectAsync returns false for any failure except cancellation of this run, which
                // propagates here and ends the loop.
                if (await DetectAsync(channelId, cancellationToken))
                {
                    _updatedCount++;
                }
                else
                {
                    _failedCount++;
                }
                _checkedCount++;
                if (_queue.Count > 0)
                {
                    // The pause is skipped after the last queued channel, so the run ends at once.
                    await Task.Delay(DelayBetweenChannels, cancellationToken);
                }
            }
            // With 4 updated and 1 failed this reads "Quality checked: 4 updated, 1 couldn't be
            // read"; with no failures the second part is left out.
            notification.Complete(
                $"Quality checked: {_updatedCount} updated"
                + (_failedCount > 0 ? $", {_failedCount} couldn't be read" : string.Empty));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Reached only when this run's token was cancelled; it sets updates made so far
            // against everything queued, e.g. "2 of 6 updated".
            notification.Complete($"Quality check cancelled: {_updatedCount} of {_totalCount} updated");
        }
        finally
        {
            // Clearing drops ids not yet reached, and nulling _notification lets the next Enqueue
            // reset the counters and start a new run.
            _queue.Clear();
            _queued.Clear();
            _notification = null;
        }
    }

    private async Task<bool> DetectAsync(int channelId, CancellationToken cancellationToken)
    {
        // A channel with no URL counts as failed without probing.
        Uri? channelUrl = _channelUrlBuilder.BuildChannelUrl(channelId);
        if (channelUrl == null)
        {
            return false;
        }
        int? height;
        try
        {
            height = await StreamResolutionProbe.ProbeVideoHeightAsync(channelUrl, cancellationToken);
            // No readable height counts as failed and leaves the stored quality unchanged.
            if (height == null)
            {
                return false;
            }
            // The resolver maps the probed height to a quality value, which the store then writes
            // to that channel.
            DTO.Enums.VideoQuality quality = _videoQualityResolver.ResolveFromHeight(
                (uint)height.Value);
            await _channelStore.UpdateAsync(channelId, channel => channel.VideoQuality = quality);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Any error other than cancellation of this run is logged at information level and
            // counted as failed, so one bad channel does not stop the rest.
            _logger.LogInformation(
                "Couldn't detect the quality of channel {ChannelId}: {Message}",
                channelId, ex.Message);
            return false;
        }
    }

    private void UpdateProgress()
    {
        if (_notification == null)
        {
            return;
        }
        // The text counts the channel being checked, so it is one ahead of the bar, which counts
        // finished checks.
        _notification.Text = $"Checking quality {_checkedCount + 1} of {_totalCount}";
        _notification.SetProgress(_checkedCount, _totalCount);
    }

    /// <inheritdoc/>
    public void Enqueue(IEnumerable<int> channelIds)
    {
        bool isRunning = _notification != null;
        if (!isRunning)
        {
            // A new run starts counting from zero; during a run the counters keep growing.
            _checkedCount = _updatedCount = _failedCount = _totalCount = 0;
        }
        foreach (int channelId in channelIds)
        {
            // Add returns false for ids already waiting, so duplicates within one call or across
            // calls are queued once and not counted.
            if (_queued.Add(channelId))
            {
                _queue.Enqueue(channelId);
                _totalCount++;
            }
        }
        if (isRunning)
        {
            // The running check will pick up the newly enqueued channels.
            UpdateProgress();
            return;
        }
        // Empty input or only duplicates starts no run and shows no notification.
        if (_queue.Count == 0)
        {
            return;
        }
        CancellationTokenSource cts = new();
        // The notification's cancel action cancels the run token, which the loop's pause and the
        // probe observe.
        _notification = _notificationService.Show(
            "Checking quality",
            cts.Cancel);
        // Started without awaiting, so Enqueue returns while the checks continue; _notification is
        // already set, so later calls see the run as active.
        RunAsync(_notification, cts.Token);
    }
}
