/*
 * Contract for the audit log store. It offers level-based writes alongside an IsLoggingEnabled
 * flag, scoped values pushed through returned IDisposable handles, retention enforcement, and
 * reading entries back from named audit files.
 */
using System;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.Repository
{
    public interface IAuditServiceRepository : IDisposable
    {
        public bool IsLoggingEnabled { get; }
        
        void Information(string message);
        void Warning(string message);
        void Error(Exception exception,string message);
        
        /// <summary>
        /// Push a Single Value into the Result Message
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        IDisposable PushObjectData(string name, object value);
        
        IDisposable PushProperty(string name, object value);

        public void EnforceRetention();
        
        public List<AuditLogEntry> GetLogEntries(string auditFile);
        
        public List<string> GetAuditFiles();

    }
}
