/*
 * Contract for a keyed model store: Items is an observable cache keyed by each model's int Id, and
 * the async methods create, update and delete models, with bulk create and bulk delete reporting
 * success as a bool.
 */
using ObsaNo.DTO.Interfaces;
using DynamicData;
using Microsoft.EntityFrameworkCore.Query;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ObsaNo.State.Interfaces
{
    public interface IStore<TModel>
        where TModel : IIdentifier
    {
        IObservableCache<TModel, int> Items { get; }
        Task<bool> BulkCreateAsync(IList<TModel> models);
        Task<bool> BulkDeleteAsync(Expression<Func<TModel, bool>> match);
        Task CreateAsync(TModel model);
        Task UpdateAsync(int id, Action<TModel> updateAction);
        Task BulkUpdateAsync(IEnumerable<int> ids, Action<UpdateSettersBuilder<TModel>> updateAction);
        Task UpdateManyAsync(IReadOnlyDictionary<int, Action<TModel>> updates);
        Task DeleteAsync(int id);
    }
}
