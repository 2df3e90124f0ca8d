namespace ZaldaVia.TaskScheduler {
    /// <summary>
    /// Contains methods connected to naming/recognizing IBard triggers in the Windows task scheduler.
    /// </summary>
    public interface ITriggerNamingService {
        /// <summary>
        /// Generates a task name for specified trigger (in a way for Task Scheduler, of course).
        /// </summary>
        /// <param name="triggerId">
        /// Id of the specified trigger.
        /// </param>
        string GetTaskName(long triggerId);

        /// <summary>
        /// Checks, if the earlier generated task name represents a trigger, for currently selected profile.
        /// </summary>
        /// <param name="taskName">
        /// Name (being the trigger name) to check for.
        /// </param>
        bool IsMyIBardTask(string taskName);

        /// <summary>
        /// Hash of the profile, to which this instance of naming service is binded.
        /// </summary>
        string ProfileHash { get; }
    }
}
