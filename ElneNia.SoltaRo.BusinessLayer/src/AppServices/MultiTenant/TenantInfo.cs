/*
 * Holds per-tenant licensing and access data as an Azure Table Storage entity: the ITableEntity
 * members PartitionKey, RowKey, Timestamp and ETag locate and version the row, and the other
 * properties are its data columns.
 */
using System;
using Azure;
using Azure.Data.Tables;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant
{
	public class TenantInfo : ITableEntity
	{
        public string Id { get; set; }
        public string Name { get; set; }
        public string LicenseKey { get; set; }
		public DateTime AccessValidUntil { get; set; }
		public bool IsTrial { get; set; }
		public int ConcurrentJobCount { get; set; }
		public int UserCount { get; set; }
		public bool WritebackAccess { get; set; }
		public string BlobStorageSAS { get; set; }
		public string ProdFunctionAppOverride { get; set; }
		public string PreviewFunctionAppOverride { get; set; }

        public string PartitionKey { get; set; }
        public string RowKey { get; set; }
        public DateTimeOffset? Timestamp { get; set; }
        public ETag ETag { get; set; }
    }
}
