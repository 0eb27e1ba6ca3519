/*
 * An immutable pair of the update task's state and a details string, both set once in the
 * constructor.
 */
namespace SyviVel.Maintenance
{
    /// <summary>What ScheduledUpdateTask found for the registered update task.</summary>
    internal sealed class ScheduledUpdateTaskInspection
    {
        public ScheduledUpdateTaskInspection(ScheduledUpdateTaskState state, string details)
        {
            State = state;
            Details = details;
        }

        public ScheduledUpdateTaskState State { get; }
        public string Details { get; }
    }
}
