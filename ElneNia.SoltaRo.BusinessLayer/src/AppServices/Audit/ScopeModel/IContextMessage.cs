/*
 * A message paired with an exception, both settable.
 */
using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.ScopeModel
{
    public interface IContextMessage
    {
        string Message { get; set; }
        
        Exception Exception { get; set; }
    }
}
