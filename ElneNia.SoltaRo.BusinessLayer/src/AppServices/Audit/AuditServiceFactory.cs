using Microsoft.Extensions.DependencyInjection;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using System;
using System.Threading;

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
			// A request made on the same thread while resolution is in progress gets
			// NullAuditService instead of recursing into the container.
			if (_inGetAuditService && Monitor.IsEntered(_lock))
			{
				return new NullAuditService();
			}
			lock (_lock)
			{
				_inGetAuditService = true;
                try
                {
                    return _serviceProvider.GetRequiredService<IAuditService>();
                }
                finally
                {
                    // Reset even when GetRequiredService throws.
                    _inGetAuditService = false;
                }
			}
		}
	}
}
