/*
 * Holds a trace message, an exception, or both, as pushed by AddContextMessage.
 */
using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.ScopeModel
{
    public class ContextMessage:IContextMessage
    {
        public string Message { get; set; }
        public Exception Exception { get; set; }
    }
}
