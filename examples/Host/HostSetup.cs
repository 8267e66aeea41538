// Example host: does nopCommerce's part of loading the Skroutz plugin: stand-in services, the plugin's NopStartup and
// routes, the Admin area, install on first start, event consumers, schedule tasks and a seed of store data.
using FluentValidation.AspNetCore;
using MelveVo.Plugin.Marketplace.Skroutz;
using MelveVo.Plugin.Marketplace.Skroutz.Infrastructure;
using Microsoft.Extensions.FileProviders;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services;
using Nop.Services.Cms;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure.Extensions;
using Nop.Web.Framework.Mvc.Routing;

namespace Host;

/// <summary>
/// Wires up the host. ConfigureServices registers services before the app is built. ConfigureAsync
/// must run after Build and before Run.
/// </summary>
public static class HostSetup
{
    public const string AdminEmail = "admin@host.example";

    /// <summary>
    /// Recomputed on every access. Lists the concrete classes of the plugin assembly that the
    /// service and route discovery below scan.
    /// </summary>
    static Type[] PluginTypes => typeof(SkroutzPlugin).Assembly.GetTypes().Where(type => type is { IsClass: true, IsAbstract: false }).ToArray();

    /// <summary>
    /// A ConnectionString configuration value wins. Otherwise the database is the file host.db in
    /// App_Data under the content root.
    /// </summary>
    public static string ConnectionString(IConfiguration configuration, IWebHostEnvironment environment) =>
        configuration["ConnectionString"] ?? $"Data Source={Path.Combine(environment.ContentRootPath, "App_Data", "host.db")}";

    public static void ConfigureServices(WebApplicationBuilder builder)
    {
        var services = builder.Services;
        // Creates App_Data up front so the default database file has a folder.
        Directory.CreateDirectory(Path.Combine(builder.Environment.ContentRootPath, "App_Data"));

        // Adds the plugin assembly as an application part so its controllers are found. Razor
        // compiles views at runtime from files under the application base directory.
        services.AddControllersWithViews()
            .AddApplicationPart(typeof(SkroutzPlugin).Assembly)
            .AddRazorRuntimeCompilation(options => options.FileProviders.Add(new PhysicalFileProvider(AppContext.BaseDirectory)));
        services.AddFluentValidationAutoValidation();
        services.AddMemoryCache();

        // The host's work context, web helper, cache and file provider are added after nop's
        // registrations. In the default container, the last registration of a service type is the
        // one injected.
        services.AddNopData(ConnectionString(builder.Configuration, builder.Environment)).AddNopServices().AddNopWeb();
        services.AddScoped<IWorkContext, HostWorkContext>();
        services.AddScoped<IWebHelper, WebHelper>();
        services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
        services.AddSingleton<INopFileProvider>(new NopFileProvider(builder.Environment.ContentRootPath));

        // The plugin's own NopStartup registers its services here, after the nop services it
        // builds on.
        new NopStartup().ConfigureServices(services, builder.Configuration);

        //what nopCommerce finds in a plugin assembly: event consumers, schedule tasks, the plugin itself
        foreach (var type in PluginTypes)
        {
            // A class that handles several events implements several closed IConsumer<T>
            // interfaces and is registered once for each.
            foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                services.AddScoped(consumer, type);
            // Schedule tasks are registered under their concrete type, because ScheduleTaskRunner
            // resolves them from the type name stored in the task row.
            if (typeof(IScheduleTask).IsAssignableFrom(type))
                services.AddScoped(type);
        }
        services.AddScoped<SkroutzPlugin>();
        // Resolving IWidgetPlugin returns the same scoped SkroutzPlugin instance as resolving the
        // plugin directly.
        services.AddScoped<IWidgetPlugin>(provider => provider.GetRequiredService<SkroutzPlugin>());
        services.AddHostedService<ScheduleTaskRunner>();
    }

    public static async Task ConfigureAsync(WebApplication app)
    {
        // Set before anything else, so that code which reaches services through EngineContext
        // finds the built provider.
        EngineContext.Current.ServiceProvider = app.Services;
        // Creates the tables for nop's entities and the plugin's entities before the seed writes
        // rows into them.
        NopMigrationRunner.MigrateUp(ConnectionString(app.Configuration, app.Environment), typeof(BaseEntity).Assembly, typeof(SkroutzPlugin).Assembly);

        using (var scope = app.Services.CreateScope())
        {
            var storeUrl = (app.Configuration["urls"] ?? "http://127.0.0.1:5080").Split(';')[0].TrimEnd('/') + "/";
            // The plugin is installed only on the start that seeded an empty database; later
            // starts skip it.
            if (await HostSeed.SeedAsync(scope.ServiceProvider, storeUrl))
                await scope.ServiceProvider.GetRequiredService<SkroutzPlugin>().InstallAsync();
        }

        app.UseRouting();
        // The site root redirects to the admin index.
        app.MapGet("/", () => Results.Redirect("/Admin"));
        // Maps the product and order edit URLs onto HomeController, so each page shows its widget
        // zones for the given id.
        app.MapControllerRoute("AdminProduct", "Admin/Product/Edit/{id}", new { area = "Admin", controller = "Home", action = "Product" });
        app.MapControllerRoute("AdminOrder", "Admin/Order/Edit/{id}", new { area = "Admin", controller = "Home", action = "Order" });
        // Each route provider is created with Activator.CreateInstance, so it needs a public
        // parameterless constructor.
        foreach (var type in PluginTypes.Where(typeof(IRouteProvider).IsAssignableFrom))
            ((IRouteProvider)Activator.CreateInstance(type)).RegisterRoutes(app);
        // Generic area route. Through its defaults, /Admin resolves to Home/Index.
        app.MapControllerRoute("areas", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
    }
}

/// <summary>
/// The current customer of the host's admin pages: the seeded administrator
/// </summary>
public class HostWorkContext(ICustomerService customerService) : IWorkContext
{
    /// <summary>
    /// Looks the administrator up by email on every call, so the customer seeded by HostSeed is the
    /// current customer of every request.
    /// </summary>
    public Task<Customer> GetCurrentCustomerAsync() => customerService.GetCustomerByEmailAsync(HostSetup.AdminEmail);
}

/// <summary>
/// Runs the ScheduleTask rows on their interval, as nopCommerce's task scheduler does
/// </summary>
public class ScheduleTaskRunner(IServiceProvider serviceProvider, ILogger<ScheduleTaskRunner> logger) : BackgroundService
{
    /// <summary>
    /// Polls every 10 seconds in a fresh scope, runs the tasks that are due one after another, and
    /// writes their timings back. Cancelling the token during the delay ends the loop, because
    /// Task.Delay throws.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
            using var scope = serviceProvider.CreateScope();
            var taskService = scope.ServiceProvider.GetRequiredService<IScheduleTaskService>();
            foreach (var task in await taskService.GetAllTasksAsync())
            {
                // Skips a task that is disabled, whose interval since the last start hasn't
                // passed, or whose type name doesn't resolve. With Seconds 3600 and a start at
                // 10:00, the task runs again at the first tick from 11:00. A task never started
                // has a null LastStartUtc, so the comparison is false and the task runs.
                if (!task.Enabled || task.LastStartUtc?.AddSeconds(task.Seconds) > DateTime.UtcNow || Type.GetType(task.Type) is not { } type)
                    continue;

                // Set before the task runs, so a failing task also waits a full interval before
                // its next try.
                task.LastStartUtc = DateTime.UtcNow;
                try
                {
                    // Resolution happens inside the try, so a type that resolves but was never
                    // registered is also logged as a failure.
                    await ((IScheduleTask)scope.ServiceProvider.GetRequiredService(type)).ExecuteAsync();
                    task.LastSuccessUtc = DateTime.UtcNow;
                }
                catch (Exception exception)
                {
                    // LastSuccessUtc stays unchanged when the task fails.
                    logger.LogError(exception, "Schedule task {Name} failed", task.Name);
                }

                task.LastEndUtc = DateTime.UtcNow;
                // The timings are saved whether the run succeeded or failed.
                await taskService.UpdateTaskAsync(task);
            }
        }
    }
}
