/*
 * Lists the recipient filters for notifications, with the Display attributes giving the names
 * shown in lists. The last six members are aliases that share the numeric values of earlier
 * members, so each alias and its target are the same value at run time.
 */
using System.ComponentModel.DataAnnotations;

namespace ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;

/// <summary>
/// Which contacts a notification goes to; NotificationAction picks its recipients by these.
/// </summary>
public enum MessageFilterTypeEnum
{
    /// <summary>
    /// Values run from 0 for All up to 13 for OnlyContributorForForm in declaration order, so any
    /// stored numbers depend on this order.
    /// </summary>
    [Display(Name = "All")] All,
    [Display(Name = "Incomplete")] Incomplete,
    [Display(Name = "Complete, not submitted")] CompleteNotSubmitted,
    [Display(Name = "Submitted")] Submitted,
    [Display(Name = "Incomplete during period")] IncompleteDuringPeriod,
    [Display(Name = "Complete, not submitted during period")] CompleteNotSubmittedDuringPeriod,
    [Display(Name = "Approvers: all forms")] ApproverListAllForms,
    [Display(Name = "Approvers: pending forms only")] ApproverListPendingFormsOnly,
    [Display(Name = "Submitters: all forms")] SubmitterListAllForms,
    [Display(Name = "Submitters: pending forms only")] SubmitterListPendingFormsOnly,
    [Display(Name = "Submitters or approvers: selected forms")] SubmitOrApproverListSelectedForms,
    [Display(Name = "Submitters: selected forms")] SubmitterListSelectedForms,
    [Display(Name = "Only the approver of the form")] OnlyApproverForForm,
    [Display(Name = "Only the contributor of the form")] OnlyContributorForForm,
    // The built-in notifications name the recipients NotificationAction picks by the names above.
    [Display(Name = "All approvers")] ApproAll = ApproverListAllForms,
    [Display(Name = "Approvers with incomplete forms")] ApproInc = ApproverListPendingFormsOnly,
    [Display(Name = "Next approver")] ApproNext = OnlyApproverForForm,
    [Display(Name = "All contributors")] ContAll = SubmitterListAllForms,
    [Display(Name = "Contributors with incomplete forms")] ContInc = SubmitterListPendingFormsOnly,
    [Display(Name = "Contributors by status")] ContStatus = OnlyContributorForForm
}
