// The REST connection contracts stand in ElneNia.SoltaRo.Client.REST (and as other copies in
// ElneNia.SoltaRo.Plugin.Anaplan); the connections of this plugin implement ElneNia.SoltaRo.Client.REST's.
global using IConnection = ElneNia.SoltaRo.Client.REST.Connections.IConnection;
global using IConnectionConfiguration = ElneNia.SoltaRo.Client.REST.Connections.IConnectionConfiguration;

// Namespaces that files of this plugin import without using a type from them; declared here so
// that those imports resolve.
namespace ElneNia.SoltaRo.Plugin.Common.Application.Configuration { }
namespace ElneNia.SoltaRo.Plugin.Common.Application.Commands.System.UserCommands { }
namespace ElneNia.SoltaRo.Plugin.Common.Application.StoredFileServices { }
namespace ElneNia.SoltaRo.Plugin.Common.Plugin.UI { }
namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections.UI.Edit { }
namespace ElneNia.SoltaRo.Web.Common.Json { }
namespace ElneNia.SoltaRo.Web.Common.Json.Converters { }
namespace ElneNia.Shared.Services.Notifications { }

