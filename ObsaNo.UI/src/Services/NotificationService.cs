/*
 * Keeps the list of visible notifications and exposes it read-only, so only Show adds items. Each
 * shown notification is watched until IsCompleted first becomes true. It is then removed three
 * seconds later on the UI scheduler. A notification that never completes stays in the list.
 */
using ObsaNo.UI.Interfaces.Services;
using ObsaNo.UI.Reactive;
using ObsaNo.UI.ViewModels.Common;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Reactive.Linq;

namespace ObsaNo.UI.Services;

public class NotificationService : INotificationService
{
    private static readonly TimeSpan CloseAfterCompleted = TimeSpan.FromSeconds(3);

    private readonly ObservableCollection<NotificationViewModel> _notifications = [];

    public NotificationService()
    {
        Notifications = new(_notifications);
    }

    public ReadOnlyObservableCollection<NotificationViewModel> Notifications { get; }

    public NotificationViewModel Show(string text, Action? cancel = null)
    {
        NotificationViewModel notification = new(text, cancel);
        _notifications.Add(notification);
        notification.WhenAnyValue(x => x.IsCompleted)
            .Where(isCompleted => isCompleted)
            .Take(1)
            .Delay(CloseAfterCompleted)
            .ObserveOn(UiScheduler.Instance)
            .Subscribe(_ => _notifications.Remove(notification));
        return notification;
    }
}
