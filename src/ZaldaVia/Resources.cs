/*
 * Holds fixed English texts as static properties, each returning the same literal on every read.
 * The nested class groups the log messages for schedules whose trigger or database backup schedule
 * is missing.
 */
namespace ZaldaVia
{
    /// <summary>
    /// The schedule texts (English)
    /// </summary>
    public static class Resources
    {
        public static string CannotReadTriggerForUndefinedScheduleType { get { return "Cannot read the trigger of an undefined schedule type."; } }

        public static class UISchedulesMessages
        {
            public static string LogTriggerNotFound { get { return "Schedule trigger not found; cleaning up the local schedules."; } }
            public static string LogDBScheduleNotFound { get { return "Database backup schedule not found; cleaning up the local schedules."; } }
        }
    }
}
