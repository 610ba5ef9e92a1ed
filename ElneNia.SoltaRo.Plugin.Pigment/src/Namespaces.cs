// The REST connection contracts stand in ElneNia.SoltaRo.Client.REST (and as other copies in
// ElneNia.SoltaRo.Plugin.Anaplan); the connection of this plugin implements ElneNia.SoltaRo.Client.REST's.
global using IConnection = ElneNia.SoltaRo.Client.REST.Connections.IConnection;
global using IConnectionConfiguration = ElneNia.SoltaRo.Client.REST.Connections.IConnectionConfiguration;

// Namespaces that files of this plugin import without using a type from them; declared here so
// that those imports resolve.
namespace ElneNia.SoltaRo.Core.Logging { }
namespace ElneNia.SoltaRo.Core.Web.RecorderUI { }
namespace ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Connections { }
namespace ElneNia.SoltaRo.Plugin.Common.Authentication { }
namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.Browsing { }
namespace ElneNia.SoltaRo.Web.Common.Auditing { }
