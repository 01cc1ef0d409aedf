/*
 * Turns each NavigateTo call into the requested page type pushed through a subject, which only
 * observers subscribed at that moment receive; AsObservable hides the subject from callers.
 */
using ObsaNo.UI.Interfaces.Navigation;
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace ObsaNo.UI.Services;

public sealed class NavigationService : INavigationService, IDisposable
{
    private readonly Subject<Type> _navigationRequested = new();
    public void Dispose() => _navigationRequested.Dispose();
    public IObservable<Type> NavigationRequested => _navigationRequested.AsObservable();
    public void NavigateTo<TPage>() where TPage : INavigationPage =>
        _navigationRequested.OnNext(typeof(TPage));
}
