// Namespaces that the data-collection design views import without using a type from them;
// declared here so that those imports resolve.
namespace ElneNia.SoltaRo.Web.Common.UI.Components.CronExpressionGenerator { }
namespace ElneNia.SoltaRo.Web.Common.UI.Components.RadioButtonGroup { }
namespace ElneNia.SoltaRo.Web.Common.UI.Components.Authentication.Layout { }
namespace ElneNia.SoltaRo.Web.Common.UI.Components.Workspace.Authentication { }
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Application { }
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Analytics { }
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Exporter.Model { }
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.ContributionResults { }
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Report { }
namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.ContributionResults.ViewModels { }
