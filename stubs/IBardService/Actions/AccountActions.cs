// Stand-in for the IBard service (its web services, Spring API, rsync server and sign-in):
// the account actions: suggestions, problem reports, remote logout permission, computer names.
using IBardCoreStructure.FunctionalSubsystems.Reporting;
using System;
using System.Linq;

namespace IBardService.Actions
{
    public class AddSuggestionAction : ServiceAction
    {
        private readonly string suggestion;

        public AddSuggestionAction(string suggestion)
        {
            this.suggestion = suggestion;
        }

        internal override void Perform(ActionContext context, ServerState s)
        {
            Account(context, s).Suggestions.Add(new TextRecord { Time = DateTime.UtcNow, Text = suggestion, Detail = context.Sid });
        }
    }

    public class AddReportAction : ServiceAction
    {
        private readonly string message;
        private readonly string detail;

        public AddReportAction(string message, LogCollection logCollection, string version, string lang)
        {
            this.message = message;
            detail = "version=" + version + ";lang=" + lang + (logCollection == null ? string.Empty : ";logs=" + logCollection);
        }

        internal override void Perform(ActionContext context, ServerState s)
        {
            Account(context, s).Reports.Add(new TextRecord { Time = DateTime.UtcNow, Text = message, Detail = detail });
        }
    }

    public class SetAllowRemoteLogoutAction : ServiceAction
    {
        private readonly bool allowRemoteLogout;

        public SetAllowRemoteLogoutAction(bool allowRemoteLogout)
        {
            this.allowRemoteLogout = allowRemoteLogout;
        }

        internal override void Perform(ActionContext context, ServerState s)
        {
            Account(context, s).AllowRemoteLogout = allowRemoteLogout;
        }
    }

    public class SetComputerNameAction : ServiceAction
    {
        private readonly string sid;
        private readonly string computerName;

        public SetComputerNameAction(string sid, string computerName)
        {
            this.sid = sid;
            this.computerName = computerName;
        }

        internal override void Perform(ActionContext context, ServerState s)
        {
            AccountRecord account = Account(context, s);
            ComputerNameRecord record = account.ComputerNames.FirstOrDefault(c => c.Sid == sid);
            if (record == null)
            {
                record = new ComputerNameRecord { Sid = sid };
                account.ComputerNames.Add(record);
            }
            record.Name = computerName;
        }
    }
}
