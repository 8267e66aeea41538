// Stand-in for nopCommerce: creates the tables of the stand-in's own entities; written for the host and tests.
using System.Reflection;
using FluentMigrator;
using Nop.Core;
using Nop.Data.Extensions;
using Nop.Data.Mapping;

namespace Nop.Data.Migrations;

/// <summary>
/// One table per entity class of the stand-in (every BaseEntity in this assembly), made by Create.TableFor.
/// Run it with NopMigrationRunner.MigrateUp(connectionString, typeof(NopEntitiesMigration).Assembly).
/// </summary>
[NopMigration("2020/01/01 00:00:00:0000000", "Nop stand-in entity tables", MigrationProcessType.Installation)]
public class NopEntitiesMigration : Migration
{
    private static readonly MethodInfo TableFor = typeof(FluentMigratorExtensions).GetMethod(nameof(FluentMigratorExtensions.TableFor));

    public static IEnumerable<Type> EntityTypes => EntityMapping.GetLoadableTypes(typeof(BaseEntity).Assembly)
        .Where(type => type.IsClass && !type.IsAbstract && typeof(BaseEntity).IsAssignableFrom(type))
        .OrderBy(type => type.FullName);

    public override void Up()
    {
        foreach (var type in EntityTypes)
            if (!Schema.Table(NameCompatibilityManager.GetTableName(type)).Exists())
                TableFor.MakeGenericMethod(type).Invoke(null, [Create]);
    }

    public override void Down()
    {
        foreach (var type in EntityTypes)
            if (Schema.Table(NameCompatibilityManager.GetTableName(type)).Exists())
                Delete.Table(NameCompatibilityManager.GetTableName(type));
    }
}
