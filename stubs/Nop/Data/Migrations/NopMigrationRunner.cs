// Stand-in for nopCommerce: runs migrations; written for the host and tests.
using System.Reflection;
using FluentMigrator.Runner;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Data.Migrations;

public static class NopMigrationRunner
{
    /// <summary>Applies, on the SQLite database, the up-migrations of the assemblies that it has not applied yet.</summary>
    public static void MigrateUp(string connectionString, params Assembly[] assemblies)
    {
        using var services = new ServiceCollection()
            .AddFluentMigratorCore()
            .ConfigureRunner(runner => runner
                .AddSQLite()
                .WithGlobalConnectionString(connectionString)
                .ScanIn(assemblies).For.Migrations())
            .BuildServiceProvider(false);

        using var scope = services.CreateScope();
        scope.ServiceProvider.GetRequiredService<IMigrationRunner>().MigrateUp();
    }
}
