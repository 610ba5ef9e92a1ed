/*
 * Wraps a workspace's application list, which stays null until assigned.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.Model
{
	public class PigmentWorkspace
	{
		public List<PigmentApplication> Applications { get; set; }
	}
}
