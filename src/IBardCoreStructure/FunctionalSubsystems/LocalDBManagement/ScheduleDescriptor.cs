/*
 * Immutable schedule summary for listings. SynchronizationDatabase.GetSchedulesDescriptors fills
 * ProfileId with the schedule's id, which StoreSchedule also copies into Schedule.ProfileId.
 */
using IBardCoreStructure.TaskScheduler;
using System;

namespace IBardCoreStructure.FunctionalSubsystems.LocalDBManagement
{
    public class ScheduleDescriptor : IScheduleDescriptor
    {
        public ScheduleDescriptor(long profileId, string name, ScheduleType type, bool isDefaultProfile)
        {
            ProfileId = profileId;
            Name = name;
            Type = type;
            IsDefaultProfile = isDefaultProfile;
        }

        public long ProfileId { get; private set; }
        public string Name { get; private set; }
        public ScheduleType Type { get; private set; }
        public bool IsDefaultProfile { get; private set; }
    }
}
