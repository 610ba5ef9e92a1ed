// Namespaces that files of this plugin import without using a type from them; declared here so
// that those imports resolve.
namespace ElneNia.SoltaRo.BusinessLayer.Utils { }
namespace ElneNia.SoltaRo.Plugin.TM1.DataSources { }
namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.Exceptions { }
namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.Factories { }
namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Models { }
namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Template { }
namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Extensions { }
namespace ElneNia.SoltaRo.Plugin.TM1.Model { }
namespace ElneNia.SoltaRo.Plugin.TM1.Model.Constants { }
namespace ElneNia.SoltaRo.Plugin.TM1.Plugin.DrillDown { }
namespace ElneNia.SoltaRo.Plugin.TM1.Services { }
namespace ElneNia.SoltaRo.Plugin.TM1.Settings { }
namespace ElneNia.SoltaRo.Plugin.TM1.SourceReportProvider { }
namespace ElneNia.SoltaRo.Plugin.TM1.TM1Plugin.Diagnostics { }
namespace ElneNia.SoltaRo.Plugin.TM1.Utilities { }
namespace ElneNia.SoltaRo.Plugin.TM1.Gateways { }
namespace ElneNia.TM1.REST.Server.Helpers { }
namespace ElneNia.Toolkit.Extensions { }
