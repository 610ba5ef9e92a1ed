#pragma warning disable 1591

namespace ElneNia.SoltaRo.WebApp.UI.Monitor
{
    #line default
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    using Microsoft.JSInterop;
    using MudBlazor;
    using ElneNia.Utils.Static;
    using ElneNia.Utils.Static.LinqExtensions;
    using ElneNia.SoltaRo.Plugin.Common.Application;
    using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;
    using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
    using ElneNia.SoltaRo.Web.Common.UI.Dialogs;
    using ElneNia.SoltaRo.Web.Common.UI.Notification;
    using ElneNia.SoltaRo.Web.Common.Utils;
#nullable restore
#line 1 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
using Telerik.Blazor.Components;

#line default
#line hidden
#nullable disable
    public partial class RuntimeJobHistoryView : Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "test-review-container");
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "property-list");
            __builder.AddMarkupContent(4, "<div class=\"category-row\">General</div>\r\n        ");
            __builder.OpenElement(5, "div");
            __builder.AddAttribute(6, "class", "option-container");
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", "option-row");
            __builder.AddMarkupContent(9, "<div class=\"option-label\">Name</div>\r\n                ");
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "class", "value-container");
            __builder.OpenElement(12, "div");
            __builder.AddAttribute(13, "class", "value-content");
            __builder.AddContent(14, 
#nullable restore
#line 13 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                       RuntimeJobHistory.JobResult.NameForLogging

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
#line 16 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
            if (RuntimeJobHistory.Contact != null)
            {

#line default
#line hidden
#nullable disable
                __builder.OpenElement(15, "div");
                __builder.AddAttribute(16, "class", "option-row");
                __builder.AddMarkupContent(17, "<div class=\"option-label\">Contact</div>\r\n                    ");
                __builder.OpenElement(18, "div");
                __builder.AddAttribute(19, "class", "value-container");
                __builder.OpenElement(20, "div");
                __builder.AddAttribute(21, "class", "value-content");
                __builder.AddContent(22, 
#nullable restore
#line 23 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                           RuntimeJobHistory.Contact?.Name

#line default
#line hidden
#nullable disable
                );
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
#nullable restore
#line 26 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
            }

#line default
#line hidden
#nullable disable
#nullable restore
#line 27 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
            foreach (var parameter in RuntimeJobHistory.RuntimeJobModel.Parameters)
            {

#line default
#line hidden
#nullable disable
                __builder.OpenElement(23, "div");
                __builder.AddAttribute(24, "class", "option-row");
                __builder.OpenElement(25, "div");
                __builder.AddAttribute(26, "class", "option-label");
                __builder.AddContent(27, 
#nullable restore
#line 30 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                     parameter.Name

#line default
#line hidden
#nullable disable
                );
                __builder.CloseElement();
                __builder.AddMarkupContent(28, "\r\n                    ");
                __builder.OpenElement(29, "div");
                __builder.AddAttribute(30, "class", "value-container");
                __builder.OpenElement(31, "div");
                __builder.AddAttribute(32, "class", "value-content");
                __builder.AddAttribute(33, "title", 
#nullable restore
#line 32 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                        parameter.Displays.ToDelimitedList(", ")

#line default
#line hidden
#nullable disable
                );
                __builder.AddContent(34, 
#nullable restore
#line 32 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                                                                           parameter.Displays.ToDelimitedList(", ").Truncate(150)

#line default
#line hidden
#nullable disable
                );
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
#nullable restore
#line 35 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
            }

#line default
#line hidden
#nullable disable
#nullable restore
#line 37 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
            if (RuntimeJobHistory.JobResult.StartTime != null)
            {

#line default
#line hidden
#nullable disable
                __builder.OpenElement(35, "div");
                __builder.AddAttribute(36, "class", "option-row");
                __builder.AddMarkupContent(37, "<div class=\"option-label\">Execution</div>\r\n                    ");
                __builder.OpenElement(38, "div");
                __builder.AddAttribute(39, "class", "value-container");
                __builder.OpenElement(40, "div");
                __builder.AddAttribute(41, "class", "value-content");
                __builder.AddContent(42, 
#nullable restore
#line 41 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                      RuntimeJobHistory.JobResult.StartTime?.ToString("g")

#line default
#line hidden
#nullable disable
                );
                __builder.AddContent(43, " - ");
                __builder.AddContent(44, 
#nullable restore
#line 41 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                                                     RuntimeJobHistory.JobResult.EndTime?.ToString("g")

#line default
#line hidden
#nullable disable
                );
                __builder.AddContent(45, " - Elapsed ");
                __builder.AddContent(46, 
#nullable restore
#line 41 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                                                                                                  RuntimeJobHistory.JobResult.Elapsed.ToString("hh\\:mm\\:ss")

#line default
#line hidden
#nullable disable
                );
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
#nullable restore
#line 43 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
            }

#line default
#line hidden
#nullable disable
                __builder.OpenElement(47, "div");
                __builder.AddAttribute(48, "class", "option-row");
                __builder.AddMarkupContent(49, "<div class=\"option-label\">Status</div>\r\n                ");
                __builder.OpenElement(50, "div");
                __builder.AddAttribute(51, "class", "value-container");
                __builder.OpenElement(52, "div");
                __builder.AddAttribute(53, "class", "value-content");
                __builder.OpenComponent<Telerik.Blazor.Components.TelerikButton>(54);
                __builder.AddComponentParameter(55, "Icon", (object)(
#nullable restore
#line 48 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                 "fa far fa-file-text"

#line default
#line hidden
#nullable disable
                ));
                __builder.AddComponentParameter(56, "FillMode", (object)(
#nullable restore
#line 48 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                         "link"

#line default
#line hidden
#nullable disable
                ));
                __builder.AddComponentParameter(57, "OnClick", (Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async e => { await 
#nullable restore
#line 48 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                                                      DownloadLogReport()

#line default
#line hidden
#nullable disable
                ; }));
                __builder.AddAttribute(58, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                    __builder2.AddContent(59, 
#nullable restore
#line 48 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                                                                                         RuntimeJobHistory.JobResult.Status

#line default
#line hidden
#nullable disable
                    );
                }
                ));
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
#nullable restore
#line 50 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                if (RuntimeJobHistory.JobResult.HasExceptionCell)
                {

#line default
#line hidden
#nullable disable
                    __builder.OpenElement(60, "div");
                    __builder.AddAttribute(61, "class", "option-row");
                    __builder.AddMarkupContent(62, "<div class=\"option-label\">Exception Check</div>\r\n                    ");
                    __builder.OpenElement(63, "div");
                    __builder.AddAttribute(64, "class", "value-container");
                    __builder.OpenElement(65, "div");
                    __builder.AddAttribute(66, "class", "value-content");
#nullable restore
#line 54 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                         if (RuntimeJobHistory.JobResult.ExceptionCellTriggered)
                        {

#line default
#line hidden
#nullable disable
                        __builder.AddMarkupContent(67, "<span class=\"exception-cell-triggered\">Exception cell triggered. Reports will send.</span>");
#nullable restore
#line 56 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                        }
                        else
                        {

#line default
#line hidden
#nullable disable
                        __builder.AddMarkupContent(68, "<span class=\"exception-cell-not-triggered\">Exception cell not triggered. Reports will not send.</span>");
#nullable restore
#line 59 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                        }

#line default
#line hidden
#nullable disable
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
#nullable restore
#line 61 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                }

#line default
#line hidden
#nullable disable
                __builder.OpenElement(69, "div");
                __builder.AddAttribute(70, "class", "option-row");
                __builder.AddMarkupContent(71, "<div class=\"option-label\">File(s)</div>\r\n                ");
                __builder.OpenElement(72, "div");
                __builder.AddAttribute(73, "class", "property-list-value-files-container");
#nullable restore
#line 65 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                     foreach (var outputFileName in RuntimeJobHistory.JobResult.OutputFiles)
                    {

#line default
#line hidden
#nullable disable
                        __builder.OpenComponent<Telerik.Blazor.Components.TelerikButton>(74);
                        __builder.AddComponentParameter(75, "Icon", (object)(
#nullable restore
#line 67 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                      "fa far fa-cloud-download"

#line default
#line hidden
#nullable disable
                        ));
                        __builder.AddComponentParameter(76, "FillMode", (object)(
#nullable restore
#line 67 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                                "link"

#line default
#line hidden
#nullable disable
                        ));
                        __builder.AddComponentParameter(77, "OnClick", (Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 67 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                                                                 () => { DownloadFile(outputFileName); }

#line default
#line hidden
#nullable disable
                        ));
                        __builder.AddAttribute(78, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                            __builder2.AddContent(79, 
#nullable restore
#line 67 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                                                                                                            outputFileName

#line default
#line hidden
#nullable disable
                            );
                        }
                        ));
                        __builder.CloseComponent();
#nullable restore
#line 69 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                    }

#line default
#line hidden
#nullable disable
                __builder.CloseElement();
                __builder.CloseElement();
#nullable restore
#line 71 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                if (!IsDataCollection)
                {

#line default
#line hidden
#nullable disable
                    __builder.OpenElement(80, "div");
                    __builder.AddAttribute(81, "class", "option-row");
                    __builder.AddMarkupContent(82, "<div class=\"option-label\">Distribution</div>\r\n                    ");
                    __builder.OpenElement(83, "div");
                    __builder.AddAttribute(84, "class", "property-list-value-distribution-container");
#nullable restore
#line 75 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                         foreach (var distributionLog in RuntimeJobHistory.DistributionHistory)
                        {
                            if (distributionLog.Success)
                            {

#line default
#line hidden
#nullable disable
                            __builder.OpenElement(85, "div");
                            __builder.AddAttribute(86, "class", "distribution-item");
                            __builder.AddContent(87, 
#nullable restore
#line 78 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                               distributionLog.SendTime.ToString("g")

#line default
#line hidden
#nullable disable
                            );
                            __builder.AddContent(88, " - ");
                            __builder.AddContent(89, 
#nullable restore
#line 78 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                                         GetDistributorName(distributionLog.DistributorId)

#line default
#line hidden
#nullable disable
                            );
                            __builder.AddContent(90, " - Success ");
                            __builder.AddContent(91, 
#nullable restore
#line 78 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                                                                                         distributionLog.Details

#line default
#line hidden
#nullable disable
                            );
                            __builder.CloseElement();
#nullable restore
#line 79 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                            }
                            else
                            {

#line default
#line hidden
#nullable disable
                            __builder.OpenElement(92, "div");
                            __builder.AddAttribute(93, "class", "distribution-item");
                            __builder.AddContent(94, 
#nullable restore
#line 83 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                               distributionLog.SendTime.ToString("g")

#line default
#line hidden
#nullable disable
                            );
                            __builder.AddContent(95, " - ");
                            __builder.AddContent(96, 
#nullable restore
#line 83 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                                         GetDistributorName(distributionLog.DistributorId)

#line default
#line hidden
#nullable disable
                            );
                            __builder.AddMarkupContent(97, " -\r\n                                    ");
                            __builder.OpenComponent<Telerik.Blazor.Components.TelerikButton>(98);
                            __builder.AddComponentParameter(99, "Icon", (object)(
#nullable restore
#line 85 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                          "fa far fa-memo-circle-info"

#line default
#line hidden
#nullable disable
                            ));
                            __builder.AddComponentParameter(100, "FillMode", (object)(
#nullable restore
#line 85 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                                    "link"

#line default
#line hidden
#nullable disable
                            ));
                            __builder.AddComponentParameter(101, "OnClick", (Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async e => { await 
#nullable restore
#line 85 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                                                                                 ShowDetails(distributionLog)

#line default
#line hidden
#nullable disable
                            ; }));
                            __builder.AddAttribute(102, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                                __builder2.AddContent(103, 
#nullable restore
#line 85 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                                                                                                               distributionLog.ErrorMessage

#line default
#line hidden
#nullable disable
                                );
                            }
                            ));
                            __builder.CloseComponent();
                            __builder.CloseElement();
#nullable restore
#line 87 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                            }
                        }

#line default
#line hidden
#nullable disable
                    __builder.CloseElement();
                    __builder.CloseElement();
#nullable restore
#line 89 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                }

#line default
#line hidden
#nullable disable
                __builder.CloseElement();
#nullable restore
#line 90 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                if(EmailDetails != null)
                {

#line default
#line hidden
#nullable disable
                    __builder.OpenComponent<ElneNia.SoltaRo.WebApp.UI.JobEditor.Test.EmailPreview>(104);
                    __builder.AddComponentParameter(105, "Details", (object)(
#nullable restore
#line 94 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                EmailDetails

#line default
#line hidden
#nullable disable
                    ));
                    __builder.AddComponentParameter(106, "JobExecutionDatabase", (object)(
#nullable restore
#line 94 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                                JobExecutionDatabase

#line default
#line hidden
#nullable disable
                    ));
                    __builder.AddComponentParameter(107, "PreviewJob", (object)(
#nullable restore
#line 94 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                                                             RuntimeJobHistory

#line default
#line hidden
#nullable disable
                    ));
                    __builder.CloseComponent();
#nullable restore
#line 95 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                }

#line default
#line hidden
#nullable disable
#nullable restore
#line 96 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                if(FileDetails != null)
                {

#line default
#line hidden
#nullable disable
                    __builder.OpenComponent<ElneNia.SoltaRo.WebApp.UI.JobEditor.Test.FilePreview>(108);
                    __builder.AddComponentParameter(109, "Details", (object)(
#nullable restore
#line 98 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                FileDetails

#line default
#line hidden
#nullable disable
                    ));
                    __builder.AddComponentParameter(110, "JobExecutionDatabase", (object)(
#nullable restore
#line 98 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                                           JobExecutionDatabase

#line default
#line hidden
#nullable disable
                    ));
                    __builder.AddComponentParameter(111, "PreviewJob", (object)(
#nullable restore
#line 98 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                                                                        RuntimeJobHistory

#line default
#line hidden
#nullable disable
                    ));
                    __builder.CloseComponent();
#nullable restore
#line 99 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                }

#line default
#line hidden
#nullable disable
#nullable restore
#line 100 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                if(SheetsDetails != null)
                {

#line default
#line hidden
#nullable disable
                    __builder.OpenComponent<ElneNia.SoltaRo.WebApp.UI.JobEditor.Test.GoogleDrivePreview>(112);
                    __builder.AddComponentParameter(113, "Details", (object)(
#nullable restore
#line 102 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                       SheetsDetails

#line default
#line hidden
#nullable disable
                    ));
                    __builder.AddComponentParameter(114, "JobExecutionDatabase", (object)(
#nullable restore
#line 102 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                                      JobExecutionDatabase

#line default
#line hidden
#nullable disable
                    ));
                    __builder.AddComponentParameter(115, "PreviewJob", (object)(
#nullable restore
#line 102 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                                                               RuntimeJobHistory

#line default
#line hidden
#nullable disable
                    ));
                    __builder.CloseComponent();
#nullable restore
#line 103 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                }

#line default
#line hidden
#nullable disable
#nullable restore
#line 104 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                if(SharePointDetails != null)
                {

#line default
#line hidden
#nullable disable
                    __builder.OpenComponent<ElneNia.SoltaRo.WebApp.UI.JobEditor.Test.SharePointPreview>(116);
                    __builder.AddComponentParameter(117, "Details", (object)(
#nullable restore
#line 106 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                        SharePointDetails

#line default
#line hidden
#nullable disable
                    ));
                    __builder.AddComponentParameter(118, "JobExecutionDatabase", (object)(
#nullable restore
#line 106 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                                        JobExecutionDatabase

#line default
#line hidden
#nullable disable
                    ));
                    __builder.AddComponentParameter(119, "PreviewJob", (object)(
#nullable restore
#line 106 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                                                                 RuntimeJobHistory

#line default
#line hidden
#nullable disable
                    ));
                    __builder.CloseComponent();
#nullable restore
#line 107 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                }

#line default
#line hidden
#nullable disable
#nullable restore
#line 108 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                if(SlackDetails != null)
                {

#line default
#line hidden
#nullable disable
                    __builder.OpenComponent<ElneNia.SoltaRo.WebApp.UI.JobEditor.Test.SlackPreview>(120);
                    __builder.AddComponentParameter(121, "Details", (object)(
#nullable restore
#line 110 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                      SlackDetails

#line default
#line hidden
#nullable disable
                    ));
                    __builder.AddComponentParameter(122, "JobExecutionDatabase", (object)(
#nullable restore
#line 110 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                                    JobExecutionDatabase

#line default
#line hidden
#nullable disable
                    ));
                    __builder.AddComponentParameter(123, "PreviewJob", (object)(
#nullable restore
#line 110 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                                                               RuntimeJobHistory

#line default
#line hidden
#nullable disable
                    ));
                    __builder.CloseComponent();
#nullable restore
#line 111 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                }

#line default
#line hidden
#nullable disable
#nullable restore
#line 112 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                if(TeamsDetails != null)
                {

#line default
#line hidden
#nullable disable
                    __builder.OpenComponent<ElneNia.SoltaRo.WebApp.UI.JobEditor.Test.TeamsPreview>(124);
                    __builder.AddComponentParameter(125, "Details", (object)(
#nullable restore
#line 114 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                       TeamsDetails

#line default
#line hidden
#nullable disable
                    ));
                    __builder.AddComponentParameter(126, "JobExecutionDatabase", (object)(
#nullable restore
#line 114 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                                      JobExecutionDatabase

#line default
#line hidden
#nullable disable
                    ));
                    __builder.AddComponentParameter(127, "PreviewJob", (object)(
#nullable restore
#line 114 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                                                                                               RuntimeJobHistory

#line default
#line hidden
#nullable disable
                    ));
                    __builder.CloseComponent();
#nullable restore
#line 115 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
                }

#line default
#line hidden
#nullable disable
                __builder.CloseElement();
                __builder.CloseElement();
        }
        #pragma warning restore 1998
#nullable restore
#line 119 "WebApp/UI/Monitor/RuntimeJobHistoryView.razor"
           
    [Parameter]
    public IJobExecutionDatabase JobExecutionDatabase { get; set; }
    [Parameter]
    public List<DistributionDetails> DistributionDetailsList { get; set; }
    [Parameter]
    public RuntimeJobHistory RuntimeJobHistory { get; set; }
    
    [Parameter]
    public bool IsDataCollection { get; set; }        
    
    public DistributionDetails EmailDetails
    {
        get
        {
            return DistributionDetailsList?.FirstOrDefault(x => x.DistributorId == ElneNia.SoltaRo.Plugin.Office365.Distribution.Email.EmailDistributor.DistributorID);
        }
    }
    
    public DistributionDetails FileDetails
    {
        get
        {
            return DistributionDetailsList?.FirstOrDefault(x => x.DistributorId == ElneNia.SoltaRo.Plugin.Native.Distribution.FileSystem.FileShareDistributor.DistributorID);
        }
    }
    
    public DistributionDetails SheetsDetails
    {
        get
        {
            return DistributionDetailsList?.FirstOrDefault(x => x.DistributorId == ElneNia.SoltaRo.Plugin.Google.Distribution.Sheets.SheetsDistributor.DistributorID);
        }
    }
    
    public DistributionDetails SharePointDetails
    {
        get
        {
            return DistributionDetailsList?.FirstOrDefault(x => x.DistributorId == ElneNia.SoltaRo.Plugin.Office365.Distribution.SharePoint.SharePointDistributor.DistributorID);
        }
    }
    
    public DistributionDetails SlackDetails
    {
        get
        {
            return DistributionDetailsList?.FirstOrDefault(x => x.DistributorId == ElneNia.SoltaRo.Plugin.Native.Distribution.Slack.SlackDistributor.DistributorID);
        }
    }
    
    public DistributionDetails TeamsDetails
    {
        get
        {
            return DistributionDetailsList?.FirstOrDefault(x => x.DistributorId == ElneNia.SoltaRo.Plugin.Office365.Distribution.Teams.TeamsDistributor.DistributorID);
        }
    }
    
    private string GetDistributorName(string distributorId)
    {
        var plugs = PluginFactoryService.GetPluginDistributionInfos();
    
        return plugs.FirstOrDefault(x => x.DistributionId == distributorId)?.DistributionName ?? distributorId;
    }
    
    private async Task ShowDetails(DistributionLogEntry details)
    {
        try
        {
            var parameters = new DialogParameters();
            parameters.Add("Filename", $"{details.DistributorId}.txt");
            parameters.Add("Body", details.ErrorDetails);
            var results = await _dialogService.Show<LogReportDialog>("Details", 
                parameters,
                new DialogOptions() { FullWidth = true, BackdropClick = true, CloseOnEscapeKey = true}).Result;
        }
        catch(Exception exc)
        {
            _notificationService.ShowError(exc);
        }
    }
    
    private async Task DownloadLogReport()
    {
        try
        {
            var parameters = new DialogParameters();
            parameters.Add("Filename", $"{RuntimeJobHistory.JobResult.OutputFileName}_log.txt");
            parameters.Add("Body", JobExecutionDatabase.GetRuntimeJobLogReport(RuntimeJobHistory.EntryBasePath));
            var results = await _dialogService.Show<LogReportDialog>($"{RuntimeJobHistory.JobResult.NameForLogging} Report", 
                parameters,
                new DialogOptions() { FullWidth = true, BackdropClick = true, CloseOnEscapeKey = true}).Result;
        }
        catch(Exception exc)
        {
            _notificationService.ShowError(exc);
        }
    
    }
    
    private void DownloadFile(string filename)
    {
        try
        {
            var sendFile = JobExecutionDatabase.GetRuntimeJobOutputFile(RuntimeJobHistory.EntryBasePath, filename);
            if(sendFile is null)
                return;
            var content = (sendFile.SourceStream as MemoryStream).ToArray();
            var contentType = ContentTypeUtil.Instance.GetMimeType(sendFile.OutputFileName);
            FileExporter.Save(JsRuntime, content, contentType, sendFile.OutputFileName);
        }
        catch (System.Exception exc)
        {
            _notificationService.ShowError(exc);
        }
    
    }

#line default
#line hidden
#nullable disable
        [Inject]
        private IJSRuntime JsRuntime { get; set; }
        [Inject]
        private IUserNotifyService _notificationService { get; set; }
        [Inject]
        private IDialogService _dialogService { get; set; }
    }
}
#pragma warning restore 1591
