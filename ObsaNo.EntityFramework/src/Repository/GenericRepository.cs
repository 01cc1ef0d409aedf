/*
 * Wraps one EF Core context so entities keyed by an integer Id can be created, updated, deleted
 * and read. Id-based updates run either as one set-based statement or as load, mutate and save in
 * groups of ids. Three update methods share one semaphore, which serializes calls on the same
 * repository instance only. Those three methods, and the two create methods, leave no entity
 * tracked afterward so that later calls read database values.
 */
using ObsaNo.EntityFramework.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using ObsaNo.DTO.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace ObsaNo.EntityFramework.Repository;

public class GenericRepository<TModel>(AppDbContext dbContext) : IRepository<TModel> where TModel : class, IIdentifier
{
    private readonly AppDbContext _dbContext = dbContext;
    private readonly DbSet<TModel> _dbSet = dbContext.Set<TModel>();

    /// <summary>
    /// One permit, so at most one locked method body runs at a time per instance.
    /// </summary>
    private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);


    public async Task BulkCreateAsync(IEnumerable<TModel> models)
    {
        // Adds and saves all models in one transaction; if saving fails, the rollback leaves none
        // of them stored and the exception is rethrown.
        await using var transaction = await _dbContext.Database.BeginTransactionAsync();
        try
        {
            _dbSet.AddRange(models);
            await _dbContext.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
        finally
        {
            _dbContext.ChangeTracker.Clear();
        }
    }

    public async Task<TModel> CreateAsync(TModel model)
    {
        _dbSet.Add(model);
        await _dbContext.SaveChangesAsync();
        _dbContext.Entry(model).State = EntityState.Detached;
        return model;
    }

    public async Task<TModel> UpdateAsync(TModel model)
    {
        // Copies the values onto the tracked entity only; they reach the database on a later
        // SaveChangesAsync, and an unknown id throws.
        var tracked = await _dbSet.FindAsync(model.Id)
            ?? throw new InvalidOperationException("Entity not found");

        _dbContext.Entry(tracked).CurrentValues.SetValues(model);

        return tracked;
    }

    public async Task<int> BulkUpdateAsync(IEnumerable<int> ids, Action<UpdateSettersBuilder<TModel>> updateAction)
    {
        await _lock.WaitAsync();
        try
        {
            // Runs in the database without loading entities and returns the affected row count;
            // clearing the tracker then drops entities whose tracked values may now be stale.
            var updated = await _dbSet
                .Where(c => ids.Contains(c.Id))
                .ExecuteUpdateAsync(updateAction);

            _dbContext.ChangeTracker.Clear();

            return updated;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<IReadOnlyList<TModel>> UpdateManyAsync(
        IReadOnlyDictionary<int, Action<TModel>> updates)
    {
        await _lock.WaitAsync();
        try
        {
            await using var transaction = await _dbContext.Database.BeginTransactionAsync();

            var result = new List<TModel>(updates.Count);

            // Queries at most 900 ids at a time, so 2000 keys give queries for 900, 900 and 200
            // ids. Keys with no row are skipped and are absent from the result.
            foreach (var batch in updates.Keys.Chunk(900))
            {
                var entities = await _dbSet
                    .AsTracking()
                    .Where(x => batch.Contains(x.Id))
                    .ToListAsync();

                foreach (var entity in entities)
                {
                    updates[entity.Id](entity);
                }

                result.AddRange(entities);
            }

            await _dbContext.SaveChangesAsync();
            await transaction.CommitAsync();

            return result;
        }
        finally
        {
            // Runs on failure too, so no half-updated entity stays tracked.
            _dbContext.ChangeTracker.Clear();
            _lock.Release();
        }
    }

    public async Task SaveChangesAsync()
    {
        await _dbContext.SaveChangesAsync();
    }

    public async Task<TModel> UpdateAsync(int id, Action<TModel> updateAction)
    {
        await _lock.WaitAsync();
        try
        {
            // Loads the entity untracked, and attaching it as Modified makes the save write every
            // column. Returns null for an unknown id, and the entity is detached after saving.
            var model = await _dbSet.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
            
            if (model is null)
                return null;
            
            updateAction(model);
            _dbContext.Attach(model).State = EntityState.Modified;

            
            await _dbContext.SaveChangesAsync();
            _dbContext.Entry(model).State = EntityState.Detached;
            
            
            
            return model;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<bool> DeleteAsync(int id)
    {
        var entity = await _dbSet.FindAsync(id);
        if (entity == null)
            return false;

        _dbSet.Remove(entity);
        await _dbContext.SaveChangesAsync();
        return true;
    }

    public async Task<List<int>> DeleteOnConditionAsync(Expression<Func<TModel, bool>> match)
    {
        // The ids are read before the delete because ExecuteDeleteAsync returns only a count.
        var deletedIds = await _dbSet
            .Where(match)
            .Select(m => m.Id)
            .ToListAsync();

        await _dbSet
            .Where(match)
            .ExecuteDeleteAsync();

        _dbContext.ChangeTracker.Clear();
        return deletedIds;
    }

    public async Task<IReadOnlyList<TModel>> FetchAsync(Expression<Func<TModel, bool>> match = null)
    {
        List<TModel> result;

        // A null filter returns every row.
        if (match != null)
            result = await _dbSet.AsNoTracking().Where(match).ToListAsync();
        else
            result = await _dbSet.AsNoTracking().ToListAsync();

        return result;

    }

    public async Task<IReadOnlyList<TModel>> FetchByIdsAsync(IEnumerable<int> ids)
    {
        var result = new List<TModel>();

        // Uses the same 900-id grouping as UpdateManyAsync; ids with no row are left out.
        foreach (var batch in ids.Chunk(900))
        {
            var items = await _dbSet
                .AsNoTracking()
                .Where(x => batch.Contains(x.Id))
                .ToListAsync();

            result.AddRange(items);
        }

        return result;
    }
}
