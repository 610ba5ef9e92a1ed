using System.ComponentModel.DataAnnotations;

namespace ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;

/// <summary>
/// A change of an input form's workflow status, as raised by DataCollectionService and matched by
/// form status triggers. The upper-case members are the names the notification editor uses for
/// the same values.
/// </summary>
public enum FormStatusChangeTypeEnum
{
    Unknown,
    [Display(Name = "Submitted")] Submitted,
    [Display(Name = "Approved")] Approved,
    [Display(Name = "Rejected")] Rejected,
    [Display(Name = "Submission Recalled")] RecallSubmitted,
    [Display(Name = "Approval Recalled")] RecallApproved,
    [Display(Name = "Changes Requested")] ChangesRequested,
    [Display(Name = "Cancelled")] Cancelled,
    [Display(Name = "Copied")] Copied,
    [Display(Name = "Rejected by Contributor")] ContributorRejected,
    [Display(Name = "Submitted")] SUBMITTED = Submitted,
    [Display(Name = "Approved")] APPROVED = Approved,
    [Display(Name = "Rejected")] REJECTED = Rejected,
    [Display(Name = "Submission Recalled")] SUBMISSION_RECALLED = RecallSubmitted,
    [Display(Name = "Approval Recalled")] APPROVAL_RECALLED = RecallApproved,
    // A submitted form awaits its approver: the built-in approver workflow waits for the submission.
    [Display(Name = "Submitted")] AwaitingApproval = Submitted,
    // Approving and rejecting are the approver's actions, which the e-mail's workflow message reads.
    [Display(Name = "Rejected")] ApproverRejected = Rejected,
    [Display(Name = "Approved")] ApproverApproved = Approved
}
