/*
 * Base shape shared by ICustomerAccount and IRegion: a long Id and a Name.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;

public interface IModelObject
{
    public long Id { get; set; }
    public string Name { get; set; }
}
