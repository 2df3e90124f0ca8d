using System;

namespace IBardCoreStructure.FunctionalSubsystems.DatabaseBackup
{
    /// <summary>The account's plan allows no more database backups (none at all on the unpaid plan).</summary>
    public class DatabaseBackupsNumberExceededException : Exception
    {
        /// <summary>
        /// allowed is the plan's limit. Zero gets its own message; any other count is put into the
        /// text.
        /// </summary>
        public DatabaseBackupsNumberExceededException(int allowed)
            : base(allowed == 0
                ? "Your plan includes no database backups."
                : string.Format("Your plan includes {0} database backups; remove a database backup task to add another.", allowed))
        {
            Allowed = allowed;
        }

        public int Allowed { get; private set; }
    }
}
