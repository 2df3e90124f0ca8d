/*
 * Repairs schedule references in the backup configuration against the schedule descriptors read
 * from the synchronization database. Migrate first gathers the known schedule ids and picks one
 * fallback database schedule. It then rewrites server tasks and backup tasks whose ids are
 * unknown, and adds server tasks that are missing. A local flag records whether anything was
 * written, so the profile flag is set only after a real change.
 */
using IBard.SQLServerDatabaseBackup.BackupConfiguration;
using IBardCoreStructure.Configuration;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup.Interfaces;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.TaskScheduler;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IBard.SQLServerDatabaseBackup
{
    /// <summary>
    /// Brings the database backup configuration in line with the schedules after the tasks moved from the old
    /// configuration: every server with tasks gets a server task (on the default database schedule), a task or
    /// server task whose schedule is gone goes back to its server's or the default schedule. When anything
    /// changed, the profile asks for the database schedule's frequency to be checked.
    /// </summary>
    public class SQLServerBackupMigration
    {
        private readonly IDatabaseBackupConfiguration configuration;
        private readonly ProfileConfiguration profileConfiguration;
        private readonly ISynchronizationDatabase filesBackupDatabase;

        public SQLServerBackupMigration(IDatabaseBackupConfiguration configuration, ProfileConfiguration profileConfiguration, ISynchronizationDatabase filesBackupDatabase)
        {
            this.configuration = configuration;
            this.profileConfiguration = profileConfiguration;
            this.filesBackupDatabase = filesBackupDatabase;
        }

        public void Migrate()
        {
            IScheduleDescriptor[] schedules = filesBackupDatabase.GetSchedulesDescriptors();
            var scheduleIds = new HashSet<long>(schedules.Select(s => s.ProfileId));
            // Database schedules are ordered so that those with IsDefaultProfile true come first,
            // because true sorts above false. OrderByDescending is stable, so among equals the
            // first listed wins.
            IScheduleDescriptor defaultSchedule = schedules.Where(s => s.Type == ScheduleType.Database)
                .OrderByDescending(s => s.IsDefaultProfile).FirstOrDefault();
            // With no database schedule at all, the fallback id is 0.
            long defaultScheduleId = defaultSchedule == null ? 0 : defaultSchedule.ProfileId;
            bool changed = false;

            foreach (IDatabaseServerTask serverTask in configuration.GetAllServerTasks())
            {
                // Both ids are checked separately. For example, with ScheduleId 5 known and
                // UpdateScheduleId 9 unknown, the copy keeps 5 and also gets 5 as
                // UpdateScheduleId.
                if (!scheduleIds.Contains(serverTask.ScheduleId) || !scheduleIds.Contains(serverTask.UpdateScheduleId))
                {
                    // The new ids are written into this copy, not into serverTask, and the copy is
                    // saved through UpdateServerBackupTask.
                    DatabaseServerTask fixedTask = DatabaseServerTask.CopyOf(serverTask);
                    fixedTask.ScheduleId = scheduleIds.Contains(serverTask.ScheduleId) ? serverTask.ScheduleId : defaultScheduleId;
                    // This reads fixedTask.ScheduleId, which is already corrected, so the update
                    // schedule falls back to the task's own schedule rather than straight to the
                    // default.
                    fixedTask.UpdateScheduleId = scheduleIds.Contains(serverTask.UpdateScheduleId) ? serverTask.UpdateScheduleId : fixedTask.ScheduleId;
                    configuration.UpdateServerBackupTask(fixedTask);
                    changed = true;
                }
            }

            foreach (IDatabaseBackupTask task in configuration.GetAllTasks())
            {
                // A ScheduleId of 0 is left alone even if 0 is not a known id. A nonzero unknown
                // id is reset to 0 on the task itself and then saved.
                if (task.ScheduleId != 0 && !scheduleIds.Contains(task.ScheduleId))
                {
                    task.ScheduleId = 0;
                    configuration.UpdateTaskData(task);
                    changed = true;
                }
                if (configuration.GetServerTask(task.Server) == null)
                {
                    // Both schedule ids take the fallback, and the authentication type and
                    // credentials id are taken from the task. The first loop never sees this task,
                    // but its ids are the fallback anyway.
                    var serverTask = new DatabaseServerTask(task.Server, defaultScheduleId, defaultScheduleId, false, task.AuthenticationType)
                    {
                        CredentialsId = task.CredentialsId,
                    };
                    configuration.UpdateServerBackupTask(serverTask);
                    changed = true;
                }
            }

            // A null profile configuration only skips the flag; the fixes above are still written.
            if (changed && profileConfiguration != null)
            {
                profileConfiguration.CheckDBScheduleFrequency = true;
            }
        }
    }
}
