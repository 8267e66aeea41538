// Stand-in for nopCommerce: the stored schedule tasks; written for the plugin's install and the host's task runner.
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;

namespace Nop.Services.ScheduleTasks;

public interface IScheduleTaskService
{
    /// <summary>The tasks by run interval (enabled ones only unless showHidden).</summary>
    Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);

    /// <summary>The task whose Type is this type name.</summary>
    Task<ScheduleTask> GetTaskByTypeAsync(string type);

    Task InsertTaskAsync(ScheduleTask task);

    Task UpdateTaskAsync(ScheduleTask task);

    Task DeleteTaskAsync(ScheduleTask task);
}

public class ScheduleTaskService(IRepository<ScheduleTask> taskRepository) : IScheduleTaskService
{
    public async Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false) =>
        await taskRepository.Table.Where(task => showHidden || task.Enabled)
            .OrderByDescending(task => task.Seconds).ThenBy(task => task.Id)
            .ToListAsync();

    public async Task<ScheduleTask> GetTaskByTypeAsync(string type) =>
        string.IsNullOrWhiteSpace(type)
            ? null
            : await taskRepository.Table.Where(task => task.Type == type).OrderByDescending(task => task.Id).FirstOrDefaultAsync();

    public Task InsertTaskAsync(ScheduleTask task) => taskRepository.InsertAsync(task);

    public Task UpdateTaskAsync(ScheduleTask task) => taskRepository.UpdateAsync(task);

    public Task DeleteTaskAsync(ScheduleTask task) => taskRepository.DeleteAsync(task);
}
