// Stand-in for nopCommerce: key/value attributes attached to any entity; written from the plugin's calls.
using System.ComponentModel;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Data;

namespace Nop.Services.Common;

public interface IGenericAttributeService
{
    Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);

    /// <summary>Stores the value (an empty value deletes the attribute).</summary>
    Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
}

/// <summary>GenericAttribute rows keyed by (KeyGroup = entity type name, EntityId, Key, StoreId); values are invariant strings.</summary>
public class GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository) : IGenericAttributeService
{
    protected IQueryable<GenericAttribute> Query(BaseEntity entity, string key, int storeId)
    {
        var keyGroup = entity.GetType().Name;
        return genericAttributeRepository.Table.Where(ga =>
            ga.EntityId == entity.Id && ga.KeyGroup == keyGroup && ga.Key == key && ga.StoreId == storeId);
    }

    public async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
    {
        ArgumentNullException.ThrowIfNull(entity);

        var attribute = await Query(entity, key, storeId).FirstOrDefaultAsync();
        if (string.IsNullOrEmpty(attribute?.Value))
            return defaultValue;

        return (TPropType)TypeDescriptor.GetConverter(typeof(TPropType)).ConvertFromInvariantString(attribute.Value);
    }

    public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
    {
        ArgumentNullException.ThrowIfNull(entity);

        var stored = value is null ? string.Empty : TypeDescriptor.GetConverter(typeof(TPropType)).ConvertToInvariantString(value);
        var attribute = await Query(entity, key, storeId).FirstOrDefaultAsync();

        if (string.IsNullOrWhiteSpace(stored))
        {
            if (attribute is not null)
                await genericAttributeRepository.DeleteAsync(attribute);
        }
        else if (attribute is null)
        {
            // Unlike nopCommerce, neither this insert nor the update below sets
            // CreatedOrUpdatedDateUTC on the row.
            await genericAttributeRepository.InsertAsync(new GenericAttribute
            {
                EntityId = entity.Id,
                KeyGroup = entity.GetType().Name,
                Key = key,
                Value = stored,
                StoreId = storeId
            });
        }
        else
        {
            attribute.Value = stored;
            await genericAttributeRepository.UpdateAsync(attribute);
        }
    }
}
