/*
 * Implements a generic repository over one Entity Framework Core entity set, built on a shared
 * AppDbContext and resolved once in the constructor. Single-entity methods work through the change
 * tracker and save immediately, except the model-based UpdateAsync, which relies on a later
 * SaveChangesAsync. Set-based calls (ExecuteUpdateAsync, ExecuteDeleteAsync) go straight to the
 * database and then clear the tracker so cached entities do not shadow the new rows. A
 * per-instance semaphore serializes only BulkUpdateAsync, UpdateManyAsync and the id-based
 * UpdateAsync; the other methods do not wait on it.
 */
using ObsaNo.DTO.Interfaces;
using ObsaNo.EntityFramework.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using System.Linq.Expressions;

namespace ObsaNo.EntityFramework.Repository
{
    public class GenericRepository<TModel> : IRepository<TModel> where TModel : class, IIdentifier
    {
        private readonly AppDbContext _dbContext;
        private readonly DbSet<TModel> _dbSet;
        /// <summary>
        /// Holds one permit, so at most one of the three locking methods runs at a time on this
        /// instance; each one releases it in a finally block.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);

        public GenericRepository(AppDbContext dbContext)
        {
            _dbContext = dbContext;
            _dbSet = _dbContext.Set<TModel>();
        }

        /// <summary>
        /// The explicit transaction lets the rollback in the catch block undo the insert on any
        /// failure before the exception is rethrown.
        /// </summary>
        public async Task BulkCreateAsync(IEnumerable<TModel> models) 
        {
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
        }

        public async Task<TModel> CreateAsync(TModel model) 
        {
            _dbSet.Add(model);
            await _dbContext.SaveChangesAsync();
            return model;
        }

        public async Task<TModel> UpdateAsync(TModel model)
        {

            // FindAsync returns a tracked entity, so SetValues copies the model's values onto it
            // and marks only the changed properties; nothing is written until SaveChangesAsync is
            // called.
            var existing = await _dbSet.FindAsync(model.Id);
            if (existing == null)
                throw new InvalidOperationException("Entity not found");

            _dbContext.Entry(existing).CurrentValues.SetValues(model);

            return existing;
        }

        public async Task<int> BulkUpdateAsync(
            IEnumerable<int> ids,
            Action<UpdateSettersBuilder<TModel>> updateAction)
        {
            await _lock.WaitAsync();

            try
            {
                // ExecuteUpdateAsync runs as a single UPDATE in the database and bypasses tracked
                // entities, so the tracker is cleared afterwards to keep later reads from
                // returning stale copies.
                var rowsAffected = await _dbSet
                    .Where(c => ids.Contains(c.Id))
                    .ExecuteUpdateAsync(
                        updateAction
                        );

                _dbContext.ChangeTracker.Clear();


                return rowsAffected;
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
                var ids = updates.Keys;
                var results = new List<TModel>();

                await using var transaction =
                    await _dbContext.Database.BeginTransactionAsync();

                // Ids are queried in batches of 500 to bound the size of the IN list; for example,
                // 1,200 ids give batches of 500, 500 and 200. Ids with no matching row are skipped
                // without error.
                foreach (var batch in ids.Chunk(500))
                {
                    var entities = await _dbContext.Set<TModel>()
                        .Where(x => batch.Contains(x.Id))
                        .ToListAsync();

                    foreach (var entity in entities)
                    {
                        updates[entity.Id](entity);

                        // Setting Modified marks every property as changed, so all columns are
                        // written; the single SaveChangesAsync below then commits all batches in
                        // one transaction.
                        _dbContext.Attach(entity).State =
                            EntityState.Modified;

                        results.Add(entity);
                    }
                }

                await _dbContext.SaveChangesAsync();
                await transaction.CommitAsync();

                return results;
            }
            finally
            {
                _lock.Release();
            }
        }
        
        public async Task SaveChangesAsync() 
        {
            await _dbContext.SaveChangesAsync();
        }

        public async Task<TModel> UpdateAsync(
            int id, Action<TModel> updateAction)
        {
            await _lock.WaitAsync();

            try
            {
                // The entity is loaded untracked, then attached as Modified after the callback
                // runs, so every column is written. Detaching it after the save leaves the context
                // holding no reference to it.
                var model = await _dbSet
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == id);

                if (model == null)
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
            // The ids are read with the same predicate before the delete, because
            // ExecuteDeleteAsync returns only a row count.
            var ids = await _dbSet
                .Where(match)
                .Select(m => m.Id)
                .ToListAsync();

            await _dbSet
                .Where(match)
                .ExecuteDeleteAsync();

            _dbContext.ChangeTracker.Clear();

            return ids;
        }

        public async Task<IReadOnlyList<TModel>> FetchAsync(Expression<Func<TModel, bool>> match = null)
        {
            // A null predicate returns every row of the set, untracked.
            var query = match != null
                ? _dbSet.AsNoTracking().Where(match)
                : _dbSet.AsNoTracking();

            return await query.ToListAsync();
        }

        public async Task<IReadOnlyList<TModel>> FetchByIdsAsync(IEnumerable<int> ids)
        {
            var results = new List<TModel>();

            // Same 500-id batching as UpdateManyAsync. Rows are appended in batch order, and
            // within a batch they come back in the order the database returns them.
            foreach (var batch in ids.Chunk(500))
            {
                var query = _dbSet
                    .AsNoTracking()   // 👈 important for read-only batch fetch
                    .Where(x => batch.Contains(x.Id));

                var batchEntities = await query.ToListAsync();

                results.AddRange(batchEntities);
            }

            return results;
        }
    
    
    
    }
}
