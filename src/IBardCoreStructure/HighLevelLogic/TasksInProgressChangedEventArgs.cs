using System;

namespace IBardCoreStructure.HighLevelLogic
{
    public class TasksInProgressChangedEventArgs : EventArgs
    {
        public TasksInProgressChangedEventArgs(int tasksInProgress) { }
    }
}
