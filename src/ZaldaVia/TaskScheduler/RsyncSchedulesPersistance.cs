/*
 * Turns schedules into XML and sends schedule create/update, schedule removal and task-to-schedule
 * assignments to the remote server through the rsync connector. Every public operation follows the
 * same path: ask the action factory for one remote action, open a single-action session from the
 * connector, perform the action, then dispose the session. The XmlSerializer for Schedule is built
 * on first use and shared by all instances under a static lock. Delete counts a schedule the
 * server reports as missing as already removed.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using IBardCoreStructure.FunctionalSubsystems.LocalDBManagement;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.RSync;
using IBardCoreStructure.TaskScheduler;
using Utils.Reflection;
using IBardCoreStructure.RemoteCommunication.Actions.Synchronize;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup;
using IBardCoreStructure.RemoteCommunication.Exceptions.RSyncExceptions;

namespace ZaldaVia.TaskScheduler
{
    public class RsyncSchedulesPersistance : IRemoteSchedulesStore
    {
        private readonly IActionsAbstractFactory m_factory;
        private readonly IRSyncConnector m_connector;

        public RsyncSchedulesPersistance(IActionsAbstractFactory factory, IRSyncConnector connector)
        {
            m_factory = factory;
            m_connector = connector;
        }

        /// <summary>
        /// Shared by every instance and created on first access to SchedulesSerializer, so the type
        /// mapping for Schedule is built once per process.
        /// </summary>
        private static XmlSerializer m_schedulesSerializer;
        private static Object m_serLock = new Object();

        #region IRemoteSchedulesStore Members

        public void Persist(Schedule schedule)
        {
            XmlSerializer ser = SchedulesSerializer;
            MemoryStream memStream = new MemoryStream();
            ser.Serialize(memStream, schedule);
            // Serialize leaves the position at the end of the stream, so it is rewound before the
            // reader takes the XML text.
            memStream.Seek(0, SeekOrigin.Begin);
            StreamReader reader = new StreamReader(memStream);
            String scheduleXml = reader.ReadToEnd();
            IRemoteAction action = m_factory.
                CreateUpdateOrCreateScheuldeAction(schedule.Name, scheduleXml, schedule.Type.StringValueOf());

            using (var session = m_connector.CreateSingleActionSession())
            {
                session.PerformAction(action);
            }
        }

        public void Delete(String scheduleName)
        {
            var action = m_factory.CreateRemoveScheduleAction(scheduleName);
            using (var session = m_connector.CreateSingleActionSession())
            {
                try
                {
                    session.PerformAction(action);
                }
                catch (ScheduleNotFoundException)
                {
                }
            }
        }

        public long SetScheduleForTaskWithMigration(ISynchronizationRoot syncRoot, String scheduleName)
        {
            long result=0;
            IUpdateSynchronizationRootAction action = m_factory.
                CreateMigrateSynchronizationRootAction(syncRoot.TargetRemotePath.FullPath, scheduleName);
            using (var session = m_connector.CreateSingleActionSession()) {
                session.PerformAction(action);
                // RootNodeIdOnServer is only set once the migrate action has been performed, so it
                // is read inside the session and handed back to the caller.
                result= action.RootNodeIdOnServer;
            }
            return result;
        }

        #endregion

        public static XmlSerializer SchedulesSerializer
        {
            get
            {
                // The lock keeps the null check and the creation together, so concurrent first
                // callers all receive the same serializer instance.
                lock (m_serLock)
                {
                    if (m_schedulesSerializer == null)
                        m_schedulesSerializer = new XmlSerializer(typeof(Schedule));
                }
                return m_schedulesSerializer;
            }
        }

        public void SetScheduleForTask(ISynchronizationRoot syncRoot, string scheduleName)
        {
            // This overload addresses the root on the server by its local database id, whereas the
            // migration overload passes its remote target path.
            long rootId = (long)syncRoot.DatabaseID;
            IRemoteAction updateRootAction = m_factory.CreateUpdateSynchronizationRootAction(rootId, scheduleName);

            using (var session = m_connector.CreateSingleActionSession())
            {
                session.PerformAction(updateRootAction);
            }
        }

        public void SetScheduleForTask(IDatabaseBackupTask task, string scheduleName)
        {
            // Database backup tasks are addressed by the backup info id the server assigned, not
            // by a local id.
            long rootId = task.BackupInfoIdOnServer;
            IRemoteAction updateRootAction = m_factory.CreateUpdateDatabaseRootAction(rootId, scheduleName);

            using (var session = m_connector.CreateSingleActionSession())
            {
                session.PerformAction(updateRootAction);
            }
        }
    }
}
