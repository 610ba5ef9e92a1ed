/*
 * Pairs a server handle with a metadata cache that is built on first request, and records when the
 * connection was last used. GetOLAPMetadataCache builds the cache only if the server reports
 * available and then connected, and throws otherwise. It returns the same instance until
 * ClearOLAPMetadataCache drops it.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Cache;
using ElneNia.SoltaRo.Plugin.TM1.Services.API;
using ElneNia.TM1.REST.Server;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.OLAP.TM1;

internal class CachedTM1ServerConnection
{
	private OLAPMetadataCache? _metadataCache;
	
	public CachedTM1ServerConnection(IServer server)
	{
		LastUsed = DateTime.Now;
		TM1Server = server;
	}

	public DateTime LastUsed { get; private set; }
	
	public IServer TM1Server { get; }

	public OLAPMetadataCache GetOLAPMetadataCache()
	{
		if (_metadataCache == null)
		{
			if (!TM1Server.Available)
				throw new TM1NotAvailableException();
			if (!TM1Server.Connected)
				throw new TM1NotConnectedException();
			
			_metadataCache = new OLAPMetadataCache();
			_metadataCache.GetCubeNames();	 // grab cube list immediately
		}

		return _metadataCache;
	}

	public void ClearOLAPMetadataCache()
	{
		_metadataCache = null;
	}
	
	public bool Expired()
	{
		// True once more than 30 minutes pass since construction or the last UpdateLastUsed call;
		// reading the cache does not reset this clock.
		return (DateTime.Now - LastUsed).TotalMinutes > 30;
	}

	public void UpdateLastUsed()
	{
		LastUsed = DateTime.Now;
	}
}
