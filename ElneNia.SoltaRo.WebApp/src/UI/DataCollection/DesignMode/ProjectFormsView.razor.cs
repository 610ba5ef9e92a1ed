using Telerik.Blazor.Components;
using Cronos;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Application;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Analytics;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.ContributionResults;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Report;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Authentication;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Exporter.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Web.Common.UI;
using ElneNia.SoltaRo.Web.Common.UI.Components.Authentication.Layout;
using ElneNia.SoltaRo.Web.Common.UI.Components.CronExpressionGenerator;
using ElneNia.SoltaRo.Web.Common.UI.Components.RadioButtonGroup;
using ElneNia.SoltaRo.Web.Common.UI.Components.Workspace.Authentication;
using ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.Utils;
using ElneNia.SoltaRo.WebApp.UI.AddressBook.ViewModels;
using ElneNia.SoltaRo.WebApp.UI.DataCollection.ContributionResults.ViewModels;
using ElneNia.SoltaRo.WebApp.UI.DataCollection.DesignMode.ViewModels;
using ElneNia.HttpRecorder;
using ElneNia.Utils.Static.LinqExtensions;
using Serilog;
using Aspose.Cells;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.DesignMode
{
    public partial class ProjectFormsView
    {
        
    }
}
