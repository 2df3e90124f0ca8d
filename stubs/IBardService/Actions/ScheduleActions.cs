// Stand-in for the IBard service (its web services, Spring API, rsync server and sign-in):
// the schedule actions: schedules are kept by name as XML with their type.
using IBardCoreStructure.RemoteCommunication.Exceptions.RSyncExceptions;
using System;
using System.Linq;

namespace IBardService.Actions
{
    public class UpdateOrCreateScheduleAction : ServiceAction
    {
        private readonly string scheduleName;
        private readonly string scheduleXml;
        private readonly string scheduleType;

        public UpdateOrCreateScheduleAction(string scheduleName, string scheduleXml, string scheduleType)
        {
            this.scheduleName = scheduleName;
            this.scheduleXml = scheduleXml;
            this.scheduleType = scheduleType;
        }

        internal override void Perform(ActionContext context, ServerState s)
        {
            if (string.IsNullOrEmpty(scheduleName))
            {
                throw new RSyncException();
            }
            AccountRecord account = Account(context, s);
            ScheduleRecord schedule = account.Schedules.FirstOrDefault(x => x.Name == scheduleName);
            if (schedule == null)
            {
                schedule = new ScheduleRecord { Name = scheduleName };
                account.Schedules.Add(schedule);
            }
            schedule.Xml = scheduleXml;
            schedule.Type = scheduleType;
        }
    }

    public class RemoveScheduleAction : ServiceAction
    {
        private readonly string scheduleName;

        public RemoveScheduleAction(string scheduleName)
        {
            this.scheduleName = scheduleName;
        }

        internal override void Perform(ActionContext context, ServerState s)
        {
            if (Account(context, s).Schedules.RemoveAll(x => x.Name == scheduleName) == 0)
            {
                throw new ScheduleNotFoundException();
            }
        }
    }
}
