/*
 * Four scheduled update task states; Healthy is first, so it is the default value.
 */
namespace SyviVel.Maintenance {
    internal enum ScheduledUpdateTaskState { Healthy, Missing, Drifted, Unavailable }
}
