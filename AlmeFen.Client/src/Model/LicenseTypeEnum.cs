/*
 * Kind of license. None, value 0, is the default when no type was set.
 */
namespace AlmeFen.Client.Model
{
    public enum LicenseTypeEnum
    {
        None = 0,
        Perpetual = 1,
        Subscription = 2,
        Trial = 3,
    }
}
