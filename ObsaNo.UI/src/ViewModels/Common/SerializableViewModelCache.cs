/*
 * Mirrors the store's models as view models, keyed by int. Each new model gets a fresh view model
 * from the service provider, filled by ParseModel. Updates to a model are parsed into the view
 * model that already exists, so anything bound to it keeps the same instance. DisposeMany disposes
 * view models whose models leave the cache. Changes reach Items and ItemsCount on the UI
 * scheduler.
 */
using System;
using System.Reactive.Linq;
using ObsaNo.DTO.Interfaces;
using ObsaNo.State.Interfaces;
using ObsaNo.UI.Interfaces.Common;
using ObsaNo.UI.Reactive;
using DynamicData;
using DynamicData.Aggregation;
using Microsoft.Extensions.DependencyInjection;

namespace ObsaNo.UI.ViewModels.Common;

/// <summary>
/// A cache that transforms <see cref="IIdentifier"/> models into
/// <see cref="ISerializableViewModel{TModel}"/> view models.
/// </summary>
/// <typeparam name="TViewModel">The view model type.</typeparam>
/// <typeparam name="TModel">The model type.</typeparam>
public class SerializableViewModelCache<TViewModel, TModel> : ISerializableViewModelCache<TViewModel>
    where TViewModel : class, ISerializableViewModel<TModel>
    where TModel : IIdentifier
{
    private readonly IServiceProvider _serviceProvider;

    public SerializableViewModelCache(
        IStore<TModel> store,
        IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;

        Items = store
            .Items
            .Connect()
            .TransformWithInlineUpdate(
                model =>
                {
                    // Throws if TViewModel has no registration.
                    var viewModel = _serviceProvider.GetRequiredService<TViewModel>();
                    viewModel.ParseModel(model);

                    return viewModel;
                },
                (currentViewModel, updatedModel) =>
                {
                    // Updates in place rather than creating a replacement view model.
                    currentViewModel.ParseModel(updatedModel);
                })
            .DisposeMany()
            .ObserveOn(UiScheduler.Instance)
            .AsObservableCache();

        // Counts the store's own items through a separate connection, not the transformed cache.
        ItemsCount = store
            .Items
            .Connect()
            .Count()
            .ObserveOn(UiScheduler.Instance);
    }

    /// <inheritdoc />
    public IObservableCache<TViewModel, int> Items { get; }

    /// <inheritdoc />
    public IObservable<int> ItemsCount { get; }
}
