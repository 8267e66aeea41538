/*
 * Wraps SkroutzManager jobs as nopCommerce schedule tasks. Each subclass only chooses which
 * manager method RunAsync calls. ExecuteAsync in the base runs it and, if the result holds errors,
 * writes them as one Warning log entry. GenerateFeedTask runs log and personal-data cleanup before
 * building the feeds.
 */
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services.TaskScheduler;

/// <summary>
/// Base of the plugin's schedule tasks: runs one manager job and logs what stopped it
/// </summary>
public abstract class SkroutzTask : IScheduleTask
{
    protected readonly SkroutzManager _skroutzManager;
    protected readonly SkroutzLogService _logService;

    protected SkroutzTask(SkroutzManager skroutzManager, SkroutzLogService logService)
    {
        _skroutzManager = skroutzManager;
        _logService = logService;
    }

    protected abstract Task<SkroutzRunResult> RunAsync();

    /// <summary>
    /// Errors are joined with newlines and prefixed with the task's class name. A run with no
    /// errors writes nothing here.
    /// </summary>
    public virtual async Task ExecuteAsync()
    {
        var result = await RunAsync();
        if (result.Errors.Any())
            await _logService.LogAsync(type: SkroutzLogType.Task, level: SkroutzLogLevel.Warning,
                message: $"{GetType().Name}: {string.Join(Environment.NewLine, result.Errors)}");
    }
}

public class ImportOrdersTask(SkroutzManager skroutzManager, SkroutzLogService logService) : SkroutzTask(skroutzManager, logService)
{
    protected override Task<SkroutzRunResult> RunAsync() => _skroutzManager.ImportOrdersAsync();
}

public class SendShipmentsTask(SkroutzManager skroutzManager, SkroutzLogService logService) : SkroutzTask(skroutzManager, logService)
{
    protected override Task<SkroutzRunResult> RunAsync() => _skroutzManager.SendShipmentsAsync();
}

public class SyncPriceStockTask(SkroutzManager skroutzManager, SkroutzLogService logService) : SkroutzTask(skroutzManager, logService)
{
    protected override Task<SkroutzRunResult> RunAsync() => _skroutzManager.SyncPriceStockAsync();
}

/// <summary>
/// Generates the feeds, then removes old log records and personal data past their retention
/// </summary>
public class GenerateFeedTask(SkroutzManager skroutzManager, SkroutzLogService logService) : SkroutzTask(skroutzManager, logService)
{
    /// <summary>
    /// The two deletions run before feed generation. An exception in either stops the run before
    /// any feed is generated, and only the feed result is returned.
    /// </summary>
    protected override async Task<SkroutzRunResult> RunAsync()
    {
        await _skroutzManager.DeleteOldLogRecordsAsync();
        await _skroutzManager.DeletePersonalDataAsync();

        return await _skroutzManager.GenerateFeedsAsync();
    }
}
