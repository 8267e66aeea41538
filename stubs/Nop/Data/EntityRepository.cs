// Stand-in for nopCommerce: the entity repository on linq2db; written from the plugin's calls.
using System.Linq.Expressions;
using LinqToDB;
using LinqToDB.Data;
using Nop.Core;
using Nop.Core.Events;
using Nop.Services.Events;

namespace Nop.Data;

/// <summary>
/// IRepository on a linq2db data context (tables and columns as NopMappingSchema maps them).
/// Of the entity events only EntityDeletedEvent exists here (the one the plugin consumes); it is published when
/// an event publisher is given, so inserts and updates publish nothing whatever publishEvent says.
/// </summary>
public class EntityRepository<TEntity>(IDataContext dataContext, IEventPublisher eventPublisher = null) : IRepository<TEntity>
    where TEntity : BaseEntity
{
    public IQueryable<TEntity> Table => dataContext.GetTable<TEntity>();

    public async Task<TEntity> GetByIdAsync(int? id)
        => id is > 0 ? await Table.FirstOrDefaultAsync(entity => entity.Id == id.Value) : null;

    public async Task InsertAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        entity.Id = await dataContext.InsertWithInt32IdentityAsync(entity);
    }

    public async Task UpdateAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        await dataContext.UpdateAsync(entity);
    }

    public async Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entities);
        if (entities.Count == 0)
            return;

        await using var transaction = dataContext is DataConnection connection ? await connection.BeginTransactionAsync() : null;
        foreach (var entity in entities)
            await dataContext.UpdateAsync(entity);

        if (transaction != null)
            await transaction.CommitAsync();
    }

    public async Task DeleteAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        await dataContext.DeleteAsync(entity);

        if (publishEvent && eventPublisher != null)
            await eventPublisher.PublishAsync(new EntityDeletedEvent<TEntity>(entity));
    }

    public Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
        => dataContext.GetTable<TEntity>().Where(predicate).DeleteAsync();
}
