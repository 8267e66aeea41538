// Stand-in for nopCommerce: published when an entity is deleted; written from the plugin's calls.
namespace Nop.Core.Events;

public class EntityDeletedEvent<T>(T entity) where T : BaseEntity
{
    public T Entity { get; } = entity;
}
