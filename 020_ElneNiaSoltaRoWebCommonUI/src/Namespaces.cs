// Namespaces of this part that the plugins import but from which they use no type. Declared here
// so the imports resolve.
namespace ElneNia.SoltaRo.Web.Common.Json { }
namespace ElneNia.SoltaRo.Web.Common.Json.Converters { }
namespace ElneNia.SoltaRo.Web.Common.UI.Datasource { }
namespace ElneNia.SoltaRo.Web.Common.Auditing { }
