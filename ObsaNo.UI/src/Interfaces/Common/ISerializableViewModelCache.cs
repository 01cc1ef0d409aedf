/*
 * The view models of one store, keyed by the models' ids, and the store's item count.
 */
using DynamicData;

namespace ObsaNo.UI.Interfaces.Common;

public interface ISerializableViewModelCache<TViewModel>
    where TViewModel : notnull
{
    IObservableCache<TViewModel, int> Items { get; }

    IObservable<int> ItemsCount { get; }
}
