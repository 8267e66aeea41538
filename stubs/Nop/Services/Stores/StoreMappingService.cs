// Stand-in for nopCommerce: limiting entities to stores; written from the plugin's calls.
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Stores;

public interface IStoreMappingService
{
    /// <summary>Keeps the entities not limited to stores and those mapped to the store.</summary>
    Task<IQueryable<TEntity>> ApplyStoreMapping<TEntity>(IQueryable<TEntity> query, int storeId)
        where TEntity : BaseEntity, IStoreMappingSupported;

    Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported;
}

/// <summary>StoreMapping rows: (EntityName = entity type name, EntityId, StoreId).</summary>
public class StoreMappingService(IRepository<StoreMapping> storeMappingRepository) : IStoreMappingService
{
    public Task<IQueryable<TEntity>> ApplyStoreMapping<TEntity>(IQueryable<TEntity> query, int storeId)
        where TEntity : BaseEntity, IStoreMappingSupported
    {
        if (storeId == 0)
            return Task.FromResult(query);

        var entityName = typeof(TEntity).Name;
        var mappings = storeMappingRepository.Table.Where(sm => sm.EntityName == entityName && sm.StoreId == storeId);

        return Task.FromResult(query.Where(entity => !entity.LimitedToStores || mappings.Any(sm => sm.EntityId == entity.Id)));
    }

    public async Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported
    {
        if (entity is null)
            return false;

        if (storeId == 0 || !entity.LimitedToStores)
            return true;

        var entityName = typeof(TEntity).Name;
        return await storeMappingRepository.Table.AnyAsync(sm => sm.EntityName == entityName && sm.EntityId == entity.Id && sm.StoreId == storeId);
    }
}
