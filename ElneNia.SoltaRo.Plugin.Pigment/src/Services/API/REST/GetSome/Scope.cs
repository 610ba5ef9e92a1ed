/*
 * An area name plus a path of untyped elements.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.GetSome
{
	public class Scope
	{
		public List<object> path { get; set; }
		public string area { get; set; }
	}
}
