/*
 * Holds one notification's text, its optional progress and whether it has completed, and offers
 * cancelling through a command that runs the action given to the constructor. Callers report work
 * with SetProgress and finish it with Complete. Complete changes the text, hides the progress and
 * marks the notification as done. CanCancel is worked out from the completed flag, so it turns
 * false once Complete runs.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace ObsaNo.UI.ViewModels.Common;

public partial class NotificationViewModel : ReactiveObject
{
    /// <summary>
    /// Null when the notification has no cancel action, and in that case CanCancel stays false.
    /// </summary>
    private readonly Action? _cancel;

    [Reactive(SetModifier = AccessModifier.Private)]
    private bool _hasProgress;

    [Reactive(SetModifier = AccessModifier.Private)]
    private bool _isCompleted;

    [Reactive(SetModifier = AccessModifier.Private)]
    private double _maximum;

    [Reactive(SetModifier = AccessModifier.Private)]
    private double _progress;

    [Reactive]
    private string _text;

    [ObservableAsProperty]
    public partial bool CanCancel { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="NotificationViewModel"/> class.
    /// </summary>
    /// <param name="text">The notification text.</param>
    /// <param name="cancel">An optional cancel action raised by the close button.</param>
    public NotificationViewModel(string text, Action? cancel)
    {
        _text = text;
        _cancel = cancel;
        
        // For example, a notification made with a cancel action gives true until Complete sets
        // IsCompleted, then false.
        _canCancelHelper = this.WhenAnyValue(x => x.IsCompleted)
            .Select(isCompleted => cancel is not null && !isCompleted)
            .ToProperty(this, x => x.CanCancel);
    }

    /// <summary>
    /// Updates the displayed progress of the notification.
    /// </summary>
    public void SetProgress(int value, int maximum)
    {
        Maximum = maximum;
        Progress = value;
        // A maximum of zero or less hides the progress, so SetProgress(3, 0) shows no progress.
        HasProgress = maximum > 0;
    }

    /// <summary>
    /// Marks an in-progress notification as completed with a final message.
    /// </summary>
    public void Complete(string text)
    {
        Text = text;
        HasProgress = false;
        // Set last, after the text and progress are final, because this is what makes CanCancel
        // false.
        IsCompleted = true;
    }

    /// <summary>
    /// Does nothing when no cancel action was supplied.
    /// </summary>
    [ReactiveCommand]
    private void Cancel() => _cancel?.Invoke();
}
