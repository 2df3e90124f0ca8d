using System;

namespace ZaldaVia
{
    public static class Resources
    {
        public static string CannotReadTriggerForUndefinedScheduleType { get; set; }
        public static class UISchedulesMessages
        {
            public static string LogTriggerNotFound { get; set; }
            public static string LogDBScheduleNotFound { get; set; }
        }
    }
}
