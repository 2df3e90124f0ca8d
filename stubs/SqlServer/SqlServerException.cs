// Stand-in for SQL Server: the error its client library reports (a database or a server that is not there).
using System;

namespace SqlServer
{
    /// <summary>
    /// This holds only a message, unlike SqlException, which also has an error number.
    /// </summary>
    public class SqlServerException : Exception
    {
        public SqlServerException(string message)
            : base(message)
        {
        }
    }
}
