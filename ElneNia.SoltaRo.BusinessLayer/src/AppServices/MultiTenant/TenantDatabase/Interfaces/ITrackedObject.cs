/*
 * Adds a required creation timestamp and an optional last-modified timestamp to implementing
 * records.
 */
using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;

public interface ITrackedObject
{
    public DateTimeOffset CreatedDate { get; set; }
    public DateTimeOffset? LastModified { get; set; }
}
