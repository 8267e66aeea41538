// Stand-in for nopCommerce: a scheduled task; stores the plugin's tasks (type, name, interval) and their runs.
namespace Nop.Core.Domain.ScheduleTasks;

public class ScheduleTask : BaseEntity
{
    public string Name { get; set; }
    public int Seconds { get; set; }

    /// <summary>Assembly-qualified type name of the IScheduleTask.</summary>
    public string Type { get; set; }

    public bool Enabled { get; set; }
    public DateTime? LastEnabledUtc { get; set; }
    public DateTime? LastStartUtc { get; set; }
    public DateTime? LastEndUtc { get; set; }
    public DateTime? LastSuccessUtc { get; set; }
}
