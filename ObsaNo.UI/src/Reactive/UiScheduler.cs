/*
 * Runs Rx scheduled work on the Avalonia UI thread. Immediate work is posted to the dispatcher,
 * delayed work uses a one-shot dispatcher timer, and absolute times become a delay from now. The
 * returned handle skips work that has not started yet.
 */
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using Avalonia.Threading;

namespace ObsaNo.UI.Reactive;

public sealed class UiScheduler : IScheduler
{
    public static IScheduler Instance { get; } = new UiScheduler();

    private UiScheduler() { }

    public DateTimeOffset Now => DateTimeOffset.UtcNow;

    public IDisposable Schedule<TState>(TState state, Func<IScheduler, TState, IDisposable> action)
    {
        var work = new SingleAssignmentDisposable();

        Dispatcher.UIThread.Post(() =>
        {
            if (!work.IsDisposed)
                work.Disposable = action(this, state);
        });

        return work;
    }

    public IDisposable Schedule<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
    {
        // Zero or negative delays, including past absolute times, are posted at once.
        if (dueTime <= TimeSpan.Zero)
            return Schedule(state, action);

        var work = new SingleAssignmentDisposable();

        var timer = DispatcherTimer.RunOnce(() =>
        {
            if (!work.IsDisposed)
                work.Disposable = action(this, state);
        }, dueTime);

        // Disposing both stops a pending timer and disposes whatever the action returned.
        return new CompositeDisposable(timer, work);
    }

    public IDisposable Schedule<TState>(TState state, DateTimeOffset dueTime, Func<IScheduler, TState, IDisposable> action)
        => Schedule(state, dueTime - Now, action);
}
