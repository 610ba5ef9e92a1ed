/*
 * Repository that does nothing. IsLoggingEnabled is false, so BaseAuditService skips all work.
 * Writes are empty, the push methods return null handles, and the query methods return empty lists
 * rather than null.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.Repository;
using System;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.Repository
{
    public class NullAuditServiceRepository : IAuditServiceRepository, IDisposable
    {

        public void Dispose()
        {
        }

        public bool IsLoggingEnabled => false;

        public void Initialize()
        {
        }

        public void Information(string message)
        {
        }

        public void Warning(string message)
        {
        }

        public void Error(Exception exception, string message)
        {
        }

        public IDisposable PushObjectData(string name, object value)
        {
            return null;
        }

        /// <summary>
        /// Callers must tolerate this null handle; BaseAuditService releases handles through using
        /// or a null check.
        /// </summary>
        public IDisposable PushProperty(string name, object value)
        {
            return null;
        }

        public void EnforceRetention()
        {
        }

        public List<AuditLogEntry> GetLogEntries(string auditFile)
        {
            return new List<AuditLogEntry>();
        }

        public List<string> GetAuditFiles()
        {
            return new List<string>();
        }
    }
}
