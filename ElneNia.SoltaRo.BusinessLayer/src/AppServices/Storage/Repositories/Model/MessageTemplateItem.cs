/*
 * A plain data holder for a named message template; each new instance gets a fresh Id from
 * Utility.CreateId.
 */
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Model
{
    public class MessageTemplateItem
	{
		public string Name { get; set; }
		public string Subject { get; set; }
		public string Body { get; set; }
		public string Category { get; set; }

		public string Id { get; set; } = Utility.CreateId();
	}
}
