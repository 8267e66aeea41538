/*
 * Checks that installing the plugin created its tables, schedule tasks and default settings, and
 * that the tasks, run by hand, write task log entries, with the order import entry mentioning the
 * licence.
 */
using LinqToDB;
using LinqToDB.Data;
using MelveVo.Plugin.Marketplace.Skroutz;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using MelveVo.Plugin.Marketplace.Skroutz.Services;
using MelveVo.Plugin.Marketplace.Skroutz.Services.TaskScheduler;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Skroutz.Tests;

[Collection(SkroutzCollection.Name)]
public class StartTests(SkroutzFixture fixture)
{
    [Fact]
    public async Task InstallCreatesTablesTasksAndSettingsAndTasksReportTheLicence()
    {
        await using var scope = fixture.Scope();
        // Reading sqlite_master ties this check to a SQLite database.
        var tables = ((DataConnection)fixture.Get<IDataContext>(scope)).Query<string>("SELECT name FROM sqlite_master WHERE type = 'table'").ToList();
        Assert.Contains("ZENDATRA_SkroutzMarketplace_Order", tables);
        Assert.Contains("ZENDATRA_SkroutzMarketplace_Log", tables);

        var taskService = fixture.Get<IScheduleTaskService>(scope);
        // Each SkroutzDefaults task entry deconstructs into the type, an ignored middle value and
        // the interval in seconds.
        foreach (var (type, _, seconds) in new[] { SkroutzDefaults.ImportOrdersTask, SkroutzDefaults.SendShipmentsTask, SkroutzDefaults.GenerateFeedTask, SkroutzDefaults.SyncPriceStockTask })
        {
            var task = await taskService.GetTaskByTypeAsync(type);
            Assert.Equal(seconds, task.Seconds);
            // The stored type name is resolved with Type.GetType, and the task is taken from the
            // scope and run once.
            await ((IScheduleTask)scope.ServiceProvider.GetService(Type.GetType(task.Type))).ExecuteAsync();
        }

        Assert.Equal(256, (await fixture.Get<SkroutzManager>(scope).LoadSettingsAsync()).WebhookMaxBodyKb);
        var logs = await fixture.Get<SkroutzLogService>(scope).SearchAsync(logTypeId: (int)SkroutzLogType.Task);
        Assert.Contains(logs, log => log.Message.StartsWith(nameof(ImportOrdersTask)) && log.Message.Contains("licence"));
        // Splitting at the colon leaves the task name, so four distinct names show that all four
        // tasks logged.
        Assert.Equal(4, logs.Select(log => log.Message.Split(':')[0]).Distinct().Count());
    }
}
