namespace AlmeFen.Client.Model
{
    /// <summary>
    /// Values are implicit 0 to 3, so None is the default; reordering members changes stored
    /// numbers.
    /// </summary>
    public enum LicenseTypeEnum
    {
        /// <summary>
        /// Non-existent license.
        /// </summary>
        None,

        Perpetual,

        /// <summary>
        /// License lasting as long as the subscription is valid.
        /// </summary>
        Subscription,

        /// <summary>
        /// License that is only valid for a limited time.
        /// </summary>
        Trial,

        /// <summary>
        /// Names 005 reads for a subscription and for no licence.
        /// </summary>
        SubscriptionStandard = Subscription,
        NotActivated = None
    }
}
