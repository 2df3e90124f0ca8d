/*
 * The two ways of signing in to a database server: Windows or SQL Server.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.DatabaseBackup
{
    public enum AuthenticationType
    {
        WindowsAuthentication,
        SqlServerAuthentication,
    }
}
