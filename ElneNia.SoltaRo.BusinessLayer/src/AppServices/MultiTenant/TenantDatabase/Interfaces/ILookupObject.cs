/*
 * Generic lookup row whose Id may be any struct type, such as an enum, paired with a name and
 * description.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;

public interface ILookupObject<TEnum>
    where TEnum : struct
{
    public TEnum Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
}
