using Microsoft.Extensions.DependencyInjection;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Audit
{
    /// <summary>
    /// Resolves the audit service and hands out a NullAuditService when asked again during
    /// resolution.
    /// </summary>
    public class AuditServiceFactory :  IAuditServiceFactory
    {
		private readonly IServiceProvider _serviceProvider;

		private bool _inGetAuditService = false;

		private object _lock = new object();

		public AuditServiceFactory(IServiceProvider serviceProvider)
		{
            _serviceProvider = serviceProvider;            
		}

		public IAuditService GetAuditService()
		{
			// Read outside the lock. A request made while resolution is in progress gets
			// NullAuditService instead of recursing into the container.
			if (_inGetAuditService)
			{
				return new NullAuditService();
			}
			lock (_lock)
			{
				_inGetAuditService = true;
                var auditService = _serviceProvider.GetRequiredService<IAuditService>();
                // Not reset when GetRequiredService throws, so after a failed resolution later
                // calls keep returning NullAuditService.
                _inGetAuditService = false;
                return auditService;
			}
		}
	}
}
