// Stand-in for nopCommerce: maps entities to tables for linq2db; written for the repository.
using System.Reflection;
using LinqToDB.Mapping;
using LinqToDB.Metadata;
using Nop.Core;
using Nop.Data.Mapping;

namespace Nop.Data;

/// <summary>
/// The linq2db mapping of every BaseEntity: the table and column names of NameCompatibilityManager, "Id" as the
/// identity primary key, and no column for the properties EntityMapping leaves out (e.g. enum wrappers).
/// The same rules Create.TableFor uses, so the repository reads the tables the migrations create.
/// </summary>
public static class NopMappingSchema
{
    public static MappingSchema Instance { get; } = Create();

    private static MappingSchema Create()
    {
        var schema = new MappingSchema("Nop");
        schema.AddMetadataReader(new EntityMetadataReader());
        return schema;
    }

    private sealed class EntityMetadataReader : IMetadataReader
    {
        public MappingAttribute[] GetAttributes(Type type)
            => typeof(BaseEntity).IsAssignableFrom(type)
                ? [new TableAttribute(NameCompatibilityManager.GetTableName(type))]
                : [];

        public MappingAttribute[] GetAttributes(Type type, MemberInfo memberInfo)
        {
            if (!typeof(BaseEntity).IsAssignableFrom(type) || memberInfo is not PropertyInfo property)
                return [];

            if (!EntityMapping.IsColumn(property))
                return [new NotColumnAttribute()];

            var column = new ColumnAttribute(NameCompatibilityManager.GetColumnName(type, property.Name));
            if (property.Name == nameof(BaseEntity.Id))
            {
                column.IsPrimaryKey = true;
                column.IsIdentity = true;
            }

            return [column];
        }

        public MemberInfo[] GetDynamicColumns(Type type) => [];

        public string GetObjectID() => "Nop.EntityMetadataReader";
    }
}
