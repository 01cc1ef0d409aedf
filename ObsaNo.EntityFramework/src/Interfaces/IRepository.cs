/*
 * Declares generic create, update, delete and fetch operations over one entity type, with entities
 * addressed by int ids.
 */
using Microsoft.EntityFrameworkCore.Query;
using System.Linq.Expressions;

namespace ObsaNo.EntityFramework.Interfaces;

public interface IRepository<TModel>
{
    Task BulkCreateAsync(IEnumerable<TModel> models);
    
    Task<TModel> CreateAsync(TModel model);

    Task<TModel> UpdateAsync(TModel model);

    Task<TModel> UpdateAsync(int id, Action<TModel> updateAction);

    /// <summary>
    /// Takes EF Core's UpdateSettersBuilder, the setter builder used by set-based updates, and
    /// applies it to the given ids.
    /// </summary>
    Task<int> BulkUpdateAsync(IEnumerable<int> ids, Action<UpdateSettersBuilder<TModel>> updateAction);

    /// <summary>
    /// Each key is an entity id, mapped to the change applied to that entity.
    /// </summary>
    Task<IReadOnlyList<TModel>> UpdateManyAsync(IReadOnlyDictionary<int, Action<TModel>> updates);

    Task SaveChangesAsync();

    Task<bool> DeleteAsync(int id);
    
    Task<List<int>> DeleteOnConditionAsync(Expression<Func<TModel, bool>> match);

    /// <summary>
    /// The match filter defaults to null.
    /// </summary>
    Task<IReadOnlyList<TModel>> FetchAsync(Expression<Func<TModel, bool>>? match = null);
}
