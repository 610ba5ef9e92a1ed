/*
 * License check outcome. None, value 0, is what an unset field holds.
 */
namespace AlmeFen.Client.Model
{
    public enum LicenseStatusEnum
    {
        None = 0,
        Error = 1,
        Success = 2,
    }
}
