/*
 * The notifications shown in the corner of the main window.
 */
using System.Collections.ObjectModel;
using ObsaNo.UI.ViewModels.Common;

namespace ObsaNo.UI.Interfaces.Services;

public interface INotificationService
{
    ReadOnlyObservableCollection<NotificationViewModel> Notifications { get; }

    NotificationViewModel Show(string text, Action? cancel = null);
}
