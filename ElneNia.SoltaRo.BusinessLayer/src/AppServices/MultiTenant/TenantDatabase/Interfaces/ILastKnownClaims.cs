/*
 * Holds UID, user name, first and last names, email and tenant id as plain strings.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;

public interface ILastKnownClaims
{
    public string UID { get; set; }
    public string UserName { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
    public string TenantId { get; set; }
}
