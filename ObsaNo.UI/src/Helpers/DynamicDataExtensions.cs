/*
 * Binds int-keyed DynamicData caches to read-only collections. One helper mirrors a whole cache,
 * one filters children by a parent's current Id, and one lists view models linked to the latest
 * parent id through a join cache.
 */
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ObsaNo.DTO.Interfaces;
using DynamicData;
using DynamicData.Binding;
using DynamicData.Kernel;
using ReactiveUI;

namespace ObsaNo.UI.Helpers;

public static class DynamicDataExtensions
{
    /// <summary>
    /// DisposeMany disposes removed items and, when the subscription ends, the remaining ones.
    /// </summary>
    public static IDisposable BindAll<TChildViewModel>(
        this IObservableCache<TChildViewModel, int> cache,
        out ReadOnlyObservableCollection<TChildViewModel> result)
    {
        return cache
            .Connect()
            .Bind(out result)
            .DisposeMany()
            .Subscribe();
    }

    public static IDisposable BindOneToMany<TParentViewModel, TChildViewModel>(
        this IObservableCache<TChildViewModel, int> cache,
        TParentViewModel parentViewModel,
        Func<TChildViewModel, int> sourceIdSelector,
        out ReadOnlyObservableCollection<TChildViewModel> result)
        where TParentViewModel : class, IIdentifier
        where TChildViewModel : IIdentifier
    {
        // Switch drops the previous filtered connection, so when Id goes from 3 to 5 the list is
        // rebuilt from children whose source id is 5.
        return parentViewModel.WhenAnyValue(x => x.Id)
            .DistinctUntilChanged()
            .Select(parentId =>
                cache
                    .Connect()
                    .Filter(child => sourceIdSelector(child) == parentId))
            .Switch()
            .Bind(out result)
            .Subscribe();
    }

    /// <summary>
    /// Each join record whose left key equals the latest parent id yields the view model found under
    /// its right key; records with no such view model are dropped by the HasValue filter.
    /// </summary>
    public static IDisposable BindManyToMany<TViewModel, TJoinModel>(
        this IObservableCache<TViewModel, int> viewModelCache,
        IObservableCache<TJoinModel, int> joinModelCache,
        IObservable<int> parentIds,
        Func<TJoinModel, int> leftKeySelector,
        Func<TJoinModel, int> rightKeySelector,
        out ReadOnlyObservableCollection<TViewModel> result)
        where TViewModel : IIdentifier
        where TJoinModel : IIdentifier
    {
        return parentIds
            .Select(id => viewModelCache
                .Connect()
                .RightJoin(
                    joinModelCache
                        .Connect()
                        .Filter(jm => leftKeySelector(jm) == id),
                    rightKeySelector,
                    (optionalViewModel, _) => optionalViewModel)
                .Filter(vm => vm.HasValue)
                .Transform(vm => vm.Value))
            .Switch()
            .Bind(out result)
            .Subscribe();
    }
}
