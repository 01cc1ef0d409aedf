/*
 * Keeps an in-memory DynamicData SourceCache in step with an IRepository for one model type. Each
 * write goes to the repository first and only then applies the resulting models or ids to the
 * cache, so a repository call that throws leaves the cache untouched. InitializeAsync fills the
 * cache with every fetched model and should run before Items is read. Only bulk create and bulk
 * delete catch and log exceptions and return false; the other methods let exceptions propagate.
 */
using ObsaNo.Common.Interfaces;
using ObsaNo.DTO.Interfaces;
using ObsaNo.EntityFramework.Interfaces;
using ObsaNo.State.Interfaces;
using DynamicData;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ObsaNo.State.Stores
{
    public class Store<TModel> : IStore<TModel>, IAsyncInitializer
        where TModel : IIdentifier
    {

        /// <summary>
        /// Keyed by model Id, so adding a model whose Id is already present replaces the cached
        /// entry.
        /// </summary>
        private readonly SourceCache<TModel, int> _cache;
        private readonly ILogger<Store<TModel>> _logger;
        private readonly IRepository<TModel> _repository;

        public Store(ILogger<Store<TModel>> logger
            , IRepository<TModel> repository)
        {
            _cache = new SourceCache<TModel, int>(m => m.Id);
            _logger = logger;
            _repository = repository;
            // Consumers get this read-only view; changes reach it only through this class.
            Items = _cache.AsObservableCache();
        }

        public async Task UpdateAsync(TModel model)
        {
            model = await _repository.UpdateAsync(model);
            _cache.AddOrUpdate(model);
        }
        public IObservableCache<TModel, int> Items { get; }

        public async Task InitializeAsync(CancellationToken cancellationToken)
        {

            var repoItems = await _repository.FetchAsync();
            await Task.Run(() =>
            {
                _cache.AddOrUpdate(repoItems);
            }, cancellationToken);
        }

        public async Task<bool> BulkDeleteAsync(Expression<Func<TModel, bool>> match)
        {
            try
            {
                var ids = await _repository.DeleteOnConditionAsync(match);
                // Removes just the ids the repository reports as deleted.
                _cache.RemoveKeys(ids);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception raised deleting bulk models");

            }

            return false;
        }

        public async Task<bool> BulkCreateAsync(IList<TModel> models)
        {
            try
            {
                await _repository.BulkCreateAsync(models);

                _cache.Edit(cache =>
                {
                    // Caches the same instances that were passed in, keyed by their Id as it
                    // stands after the repository call.
                    cache.AddOrUpdate(models);
                });
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception raised creating bulk models");
            }

            return false;
        }


        public async Task CreateAsync(TModel model)
        {
            model = await _repository.CreateAsync(model);
            _cache.AddOrUpdate(model);
        }

        public async Task UpdateAsync(int id, Action<TModel> updateAction)
        {
            TModel? model = await _repository.UpdateAsync(id, updateAction);
            // Changes are saved before caching, and a null result from the repository skips the
            // cache update.
            await _repository.SaveChangesAsync();
            if (model is not null)
                _cache.AddOrUpdate(model);
        }

        public async Task BulkUpdateAsync(IEnumerable<int> ids, Action<UpdateSettersBuilder<TModel>> updateAction)
        {
            await _repository.BulkUpdateAsync(ids, updateAction);
            // The bulk update returns no models, so the rows are fetched again by id to refresh
            // the cache; for ids 3 and 7 this fetches the stored models with those ids.
            var updatedModels = await _repository.FetchAsync(m =>
                              ids.Contains(m.Id)
                          );
            // Edit groups all additions into a single change notification rather than one per
            // model.
            _cache.Edit(cache =>
            {
                cache.AddOrUpdate(updatedModels);
            });
        }

        public async Task UpdateManyAsync(IReadOnlyDictionary<int, Action<TModel>> updates)
        {
            // An empty dictionary returns before touching the repository or the cache.
            if (updates.Count == 0)
                return;

            var updatedModels = await _repository.UpdateManyAsync(updates);

            _cache.Edit(cache =>
            {
                cache.AddOrUpdate(updatedModels);
            });
        }



        public async Task DeleteAsync(int id)
        {
            bool deleted = await _repository
                .DeleteAsync(id);
            // The key is removed only when the repository reports a deletion, so an unknown id
            // leaves the cache as it is.
            if (deleted)
            {
                _cache.RemoveKey(id);
            }

        }
    }
}
