/*
 * Event data carrying a count of tasks in progress, fixed at construction.
 */
using System;

namespace IBardCoreStructure.HighLevelLogic
{
    public class TasksInProgressChangedEventArgs : EventArgs
    {
        public TasksInProgressChangedEventArgs(int tasksInProgress)
        {
            TasksInProgress = tasksInProgress;
        }

        public int TasksInProgress { get; private set; }
    }
}
