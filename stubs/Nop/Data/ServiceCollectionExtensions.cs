// Stand-in for nopCommerce: registers the data layer; written for the host and tests.
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.SQLite;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Data;

public static class ServiceCollectionExtensions
{
    /// <summary>linq2db data options for the SQLite database (Microsoft.Data.Sqlite) with the entity mapping.</summary>
    public static DataOptions CreateDataOptions(string connectionString)
        => new DataOptions()
            .UseSQLite(connectionString, SQLiteProvider.Microsoft)
            .UseMappingSchema(NopMappingSchema.Instance);

    /// <summary>Registers IRepository&lt;T&gt; (scoped) on one linq2db connection per scope to the SQLite database.</summary>
    public static IServiceCollection AddNopData(this IServiceCollection services, string connectionString)
    {
        var options = CreateDataOptions(connectionString);
        services.AddScoped<IDataContext>(_ => new DataConnection(options));
        services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
        return services;
    }
}
