// Stand-in for nopCommerce: describes an entity's columns (sizes, nullability, keys) for Create.TableFor; written from the plugin's calls.
using FluentMigrator.Builders.Create.Table;
using Nop.Core;

namespace Nop.Data.Mapping.Builders;

public abstract class NopEntityBuilder<TEntity> where TEntity : BaseEntity
{
    public abstract void MapEntity(CreateTableExpressionBuilder table);
}
