using System.Collections.Generic;
using System.Linq;
using ElneNia.TM1.REST.AdminHost;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.API
{
	/// <summary>
	///  Represents a TM1 Web server supporting the TM1 REST API.
	/// </summary>
	public class NativeRestTM1ServerListing : ITM1ServerListing
	{
		/// <summary>
		///  PaREST does not have a listing of servers, so there is a local admin server instance.
		/// </summary>
		private readonly IAdminServer _adminServer;
		
		/// <summary>
		/// Builds a listing backed by one admin server at the given address, using HTTPS when
		/// useSsl is true.
		/// </summary>
		public NativeRestTM1ServerListing(string adminHostAddress, bool useSsl)
		{
			IAdminServerConnectionConfiguration configuration = new AdminServerConnectionConfiguration(useSsl)
			{
				Address = adminHostAddress
			};
			
			_adminServer = new AdminServer(configuration, null);
		}

		public List<string> GetServerList()
		{
			// Refresh runs first so the names reflect the admin host's current entries.
			_adminServer?.Refresh();
			// Returns an empty list when the admin host reports no entries or the entry list is
			// null, so callers never receive null.
			return _adminServer?.AdminServerEntries?.Count > 0 ? 
				_adminServer?.AdminServerEntries?.Select(entry => entry.Name).ToList()
				: new List<string>(0);
		}
	}
}
