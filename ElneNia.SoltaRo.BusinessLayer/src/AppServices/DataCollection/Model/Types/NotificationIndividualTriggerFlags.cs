namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model.Types;

 /// <summary>
 /// Indicates which events/phases of a collection form's lifecycle should the notification be sent.
 /// </summary>
 [Flags]
public enum NotificationIndividualTriggerFlags
{
    /// <summary>
    /// Bit flags; combine with OR, for example FormSubmitted|FormApproved gives 10.
    /// </summary>
    None = 0,
    FormUpdated = 1,
    FormSubmitted = 2,
    FormRejected = 4,
    FormApproved = 8,
    FormSubmissionRecalled = 16,
    FormApprovalRecalled = 32
}
