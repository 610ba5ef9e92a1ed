namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Audit
{
    /// <summary>
    /// Where the audited application is hosted; written as the HostingType of each audit entry.
    /// </summary>
    public enum HostingTypeEnum
    {
        OnPrem,
        Multitenant
    }
}
