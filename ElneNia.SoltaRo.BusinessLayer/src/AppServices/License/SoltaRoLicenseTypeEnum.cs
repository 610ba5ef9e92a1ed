/*
 * License types; None is 0, so an unset value reads as None.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.License
{
    public enum SoltaRoLicenseTypeEnum
    {
        None,

        Standard
    }
}
