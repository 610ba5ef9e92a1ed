/*
 * Turns a stored DataFrame into display strings for one entry of a workflow history. The
 * constructor looks up the owner's name and email in a contact dictionary and maps the frame's
 * status and owner type to labels and CSS class names. The comment, dates and frame number are
 * read live from the frame each time they are accessed.
 */
using System.Collections.Generic;
using Humanizer;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Contact;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.WebInput.Model;

public class FrameViewModel
{
    private readonly DataFrame _frame;

    public string FrameContactName { get; set; }
    public string FrameContactEmail { get; set; }

    public string FrameSender { get; set; }
    public string FrameAction { get; set; }
    public string FrameComment => _frame.FrameComment;
    /// <summary>
    /// Humanize gives a relative phrase such as 2 hours ago, while the timestamp below uses a
    /// 12-hour clock with an AM/PM marker and serves as the tooltip.
    /// </summary>
    public string FrameDateHuman => _frame.LastUpdated.Humanize();
    public string FrameDateTimeStamp => _frame.LastUpdated.ToString("MM/dd/yyyy hh:mm tt");

    public string FrameWrapperClass { get; set; }
    public string FrameActionClass { get; set; }
    public int FrameNumber => _frame.OriginalIndex;

    /// <summary>
    /// contacts must be non-null whenever the frame has an owner id; an id missing from the
    /// dictionary leaves the name and email null rather than throwing.
    /// </summary>
    public FrameViewModel(DataFrame frame, Dictionary<string, ContactModel> contacts)
    {
        _frame = frame;

        if (!string.IsNullOrEmpty(_frame.OwnerContactId))
        {
            var contact = contacts.GetValueOrDefault(_frame.OwnerContactId);
            FrameContactName = contact?.Name;
            FrameContactEmail = contact?.GetEmail();
        }

        if (_frame.Status == InputFormStatusEnum.Submitted)
        {
            FrameAction = "Submitted";
            FrameActionClass = "action-submitted";
        }
        else if (_frame.Status == InputFormStatusEnum.Rejected)
        {
            FrameAction = "Rejected";
            FrameActionClass = "action-rejected";
        }
        else if (_frame.Status == InputFormStatusEnum.Approved)
        {
            FrameAction = "Approved";
            FrameActionClass = "action-approved";
        }
        else if (_frame.Status == InputFormStatusEnum.Inactive)
        {
            // Inactive frames get an empty action and no action class, and statuses not listed
            // here leave the action null; in both cases the entry view hides the action badge.
            FrameAction = "";
        }
        else if (_frame.Status == InputFormStatusEnum.Open)
        {
            FrameAction = "Work In Progress";
            FrameActionClass = "action-in-progress";
        }

        if (_frame.OwnerType == OwnerTypeEnum.ClientApprover)
        {
            FrameSender = "Approver";
            FrameWrapperClass = "frame-entry-approver";
        }
        else if (_frame.OwnerType == OwnerTypeEnum.ClientUser)
        {
            FrameSender = "Contributor";
            FrameWrapperClass = "frame-entry-contributor";
        }
        else if (_frame.OwnerType == OwnerTypeEnum.System)
        {
            // System frames overwrite any contact name found above, so they show the data refresh
            // label in place of a person.
            FrameSender = "System - Data Refresh";
            FrameContactName = "System - Data Refresh";
            FrameWrapperClass = "frame-entry-system";
        }
    }
}
