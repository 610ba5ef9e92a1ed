using ElneNia.SoltaRo.Plugin.Common.Application.Common.Helper;


namespace ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Results
{
    /// <summary>
    /// /// Defines the possible states of a job step during execution. don't change the numbers of the enums. It is saved in the database
    /// </summary>

    public enum JobStepStatusState
    {
        /// <summary>
        /// Values are stored in the database as numbers, so existing numbers must never change; new
        /// states take new numbers.
        /// </summary>
        Pending = 0,
        Loading = 1,
        Generating = 2,
        Merging = 3,
        Distributing = 4,
        Complete = 5,
        EmailPending = 6,
        Cancelled = 7,
        CompleteWithErrors = 8,
        // The names that the job history entries use for the same two end states.
        Success = Complete,
        Error = CompleteWithErrors
    }
}
