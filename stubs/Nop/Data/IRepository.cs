// Stand-in for nopCommerce: the entity repository; written from the plugin's calls.
using System.Linq.Expressions;
using Nop.Core;

namespace Nop.Data;

public interface IRepository<TEntity> where TEntity : BaseEntity
{
    /// <summary>The entity table to query.</summary>
    IQueryable<TEntity> Table { get; }

    /// <summary>The entity with the id, or null (also for a null or 0 id).</summary>
    Task<TEntity> GetByIdAsync(int? id);

    /// <summary>Inserts the entity and sets its new Id.</summary>
    Task InsertAsync(TEntity entity, bool publishEvent = true);

    Task UpdateAsync(TEntity entity, bool publishEvent = true);

    Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true);

    /// <summary>Deletes the entity; with publishEvent an EntityDeletedEvent follows.</summary>
    Task DeleteAsync(TEntity entity, bool publishEvent = true);

    /// <summary>Deletes the entities that match; returns how many were deleted.</summary>
    Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
}
