/*
 * Recipient filters: everyone, or contributors or approvers in progress; zero is None.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model.Types;

public enum NotificationGroupFiltersEnum
{
    None = 0,
    Everyone,
    ContributorsInProgress,
    ApproversInProgress
}
