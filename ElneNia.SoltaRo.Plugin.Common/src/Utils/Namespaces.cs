// Namespaces that files of this part import but from which they use no type. Declared here so
// the imports resolve.
namespace ElneNia.SoltaRo.Plugin.Common.Application.Common.Helper { }
namespace ElneNia.SoltaRo.Plugin.Common.Utils.Logging { }
namespace ElneNia.SoltaRo.Plugin.Common.Utils.Extensions { }
