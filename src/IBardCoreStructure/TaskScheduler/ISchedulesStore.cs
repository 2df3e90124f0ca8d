/*
 * Base contract of the local and remote schedule stores: persisting a Schedule.
 */
using System;

namespace IBardCoreStructure.TaskScheduler
{
    public interface ISchedulesStore
    {
        void Persist(Schedule schedule);
    }
}
