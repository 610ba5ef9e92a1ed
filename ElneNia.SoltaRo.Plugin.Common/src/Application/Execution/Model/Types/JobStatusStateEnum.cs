/*
 * Job status states numbered implicitly from Pending = 0 to Rejected = 5, so reordering the
 * members changes their numbers.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Common.Helper;
using System.ComponentModel.DataAnnotations;


namespace ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Types
{
    public enum JobStatusStateEnum
    {
        Pending,
        Loading,
        Running,
        Complete,
        Cancelling,
        Rejected
    }
}
