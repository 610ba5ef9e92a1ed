/*
 * Collapse state for a row branch, with its pivots kept as untyped objects.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.GetSome
{
	public class RowBranch
	{
		public bool collapsed { get; set; }
		public bool childrenCollapsedByDefault { get; set; }
		public List<object> pivots { get; set; }
	}
}
