// Stand-in for nopCommerce: creates an entity's table in a migration; written from the plugin's calls.
using System.Reflection;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using Nop.Core;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;

namespace Nop.Data.Extensions;

public static class FluentMigratorExtensions
{
    /// <summary>
    /// Creates the table of TEntity (named by NameCompatibilityManager): an identity primary key "Id" and a column
    /// per stored property (EntityMapping), typed from the CLR type and nullable where the type is nullable or string.
    /// The entity's NopEntityBuilder (a class in TEntity's assembly) runs first; the columns it describes keep
    /// its type, size and nullability (nullability from the CLR type where it sets none).
    /// </summary>
    public static void TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
    {
        var type = typeof(TEntity);
        var table = (CreateTableExpressionBuilder)expressionRoot.Table(NameCompatibilityManager.GetTableName(type));

        var builderType = EntityMapping.GetLoadableTypes(type.Assembly)
            .FirstOrDefault(item => !item.IsAbstract && typeof(NopEntityBuilder<TEntity>).IsAssignableFrom(item));
        if (builderType != null)
            ((NopEntityBuilder<TEntity>)Activator.CreateInstance(builderType)).MapEntity(table);

        var columns = table.Expression.Columns;
        var ordered = new List<FluentMigrator.Model.ColumnDefinition>();

        foreach (var property in EntityMapping.GetColumnProperties(type))
        {
            var name = NameCompatibilityManager.GetColumnName(type, property.Name);
            var column = columns.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
            var nullable = !property.PropertyType.IsValueType || Nullable.GetUnderlyingType(property.PropertyType) != null;

            if (column != null)
                column.IsNullable ??= nullable && !column.IsPrimaryKey;
            else
            {
                var syntax = AddColumn(table.WithColumn(name), property);

                if (property.Name == nameof(BaseEntity.Id))
                    syntax.PrimaryKey().Identity();
                else if (nullable)
                    syntax.Nullable();
                else
                    syntax.NotNullable();

                column = table.CurrentColumn;
            }

            ordered.Add(column);
        }

        //the key first, then the properties in declaration order, then any further column the builder added
        ordered.AddRange(columns.Except(ordered).ToList());
        columns.Clear();
        foreach (var column in ordered)
            columns.Add(column);
    }

    private static ICreateTableColumnOptionOrWithColumnSyntax AddColumn(ICreateTableColumnAsTypeSyntax column, PropertyInfo property)
    {
        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;

        return type switch
        {
            _ when type == typeof(int) => column.AsInt32(),
            _ when type == typeof(long) => column.AsInt64(),
            _ when type == typeof(short) => column.AsInt16(),
            _ when type == typeof(byte) => column.AsByte(),
            _ when type == typeof(bool) => column.AsBoolean(),
            _ when type == typeof(decimal) => column.AsDecimal(18, 4),
            _ when type == typeof(double) => column.AsDouble(),
            _ when type == typeof(float) => column.AsFloat(),
            _ when type == typeof(DateTime) => column.AsDateTime2(),
            _ when type == typeof(DateTimeOffset) => column.AsDateTimeOffset(),
            _ when type == typeof(TimeSpan) => column.AsTime(),
            _ when type == typeof(Guid) => column.AsGuid(),
            _ when type == typeof(byte[]) => column.AsBinary(int.MaxValue),
            _ => column.AsString(int.MaxValue)
        };
    }
}
