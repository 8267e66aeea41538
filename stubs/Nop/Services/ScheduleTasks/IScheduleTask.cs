// Stand-in for nopCommerce: a scheduled task; written for the plugin's tasks and the host.
namespace Nop.Services.ScheduleTasks;

public interface IScheduleTask
{
    Task ExecuteAsync();
}
