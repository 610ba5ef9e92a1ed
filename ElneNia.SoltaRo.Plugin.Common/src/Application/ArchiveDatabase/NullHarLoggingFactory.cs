using ElneNia.HttpRecorder;
using ElneNia.HttpRecorder.Factories;
using System.Net.Http;

namespace ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase
{
	/// <summary>
	/// Null object pattern used to disable HAR logging.
	/// </summary>
	public class NullHarLoggingFactory : ICWHarLoggingFactory
	{
		/// <summary>
		/// What the logger should be named.
		/// </summary>
		public string LoggerName { get; set; }

		/// <summary>
		/// With no handler given, a new HttpClientHandler becomes the inner handler, so requests
		/// still go out but are not recorded.
		/// </summary>
		public DelegatingHandler GetDelegatingHandler(HttpClientHandler handler = null)
		{
			// Each call builds a new handler chain, so one is never shared between clients.
			return new NullDelegatingHandler() { InnerHandler = handler ?? new() };
		}

		/// <summary>
		/// Shared instance of the factory.
		/// </summary>
		public static NullHarLoggingFactory Instance { get; } = new();
	}
}
