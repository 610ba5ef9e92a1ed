/*
 * Exception for a failed connection to the configured SQL Server database, with a fixed message
 * and an optional inner exception.
 */
using System;

namespace ElneNia.SoltaRo.Plugin.SQL.Services.API.Exceptions
{
    public class SqlNotConnectedException : Exception
    {
        public SqlNotConnectedException() : base("Cannot connect to the configured SQL server database.") { }
        public SqlNotConnectedException(Exception innerException) : base("Cannot connect to the configured SQL server database.", innerException) { }
    }
}
