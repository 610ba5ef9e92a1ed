/*
 * Presents a report model as an expandable tree node whose worksheet nodes sit in Items, along
 * with what the UI needs to show and open the source file. OpenLink is set only in the constructor
 * and only for reports from the network provider. HasProviderErrors, DisplayPath and CanOpen are
 * recomputed on every read from the repository service and the model's file.
 */
using System;
using System.Collections.Generic;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Native.SourceReportProvider.Network;
using ElneNia.SoltaRo.WebApp.UI.Common.Model;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Reports.ViewModels
{
    public class TreeReportViewModel : TreeViewModel
    {
        private readonly ISourceReportRepositoryService _sourceReportRepositoryService;
        private readonly IUserScopedPluginServiceProviderHostRw _pluginServiceProviderHost;

        public ReportModel ReportModel { get; }

        public List<TreeWorksheetViewModel> Items { get; } = new();

        public override string Id => ReportModel.Id;

        public override string Name => ReportModel.Name;

        public override string Icon => GetIcon();

        public override bool HasChildren => true;

        public string OpenLink { get; set; }

        /// <summary>
        /// True when the repository holds no settings for the file's provider instance.
        /// </summary>
        public bool HasProviderErrors => !_sourceReportRepositoryService.HasSourceReportProviderSettings(ReportModel.File.ProviderInstanceId);

        public string DisplayPath => ReportModel.File.GetDisplayPath(_sourceReportRepositoryService);

        /// <summary>
        /// Both conditions must hold, so a report with provider errors or without a link, which
        /// includes every non-Excel file, cannot be opened.
        /// </summary>
        public bool CanOpen => !HasProviderErrors && !string.IsNullOrEmpty(OpenLink);

        public TreeReportViewModel(ReportModel reportModel, ISourceReportService sourceReportService, ISourceReportRepositoryService sourceReportRepositoryService, IUserScopedPluginServiceProviderHostRw pluginServiceProviderHost)
        {
            _sourceReportRepositoryService = sourceReportRepositoryService;
            _pluginServiceProviderHost = pluginServiceProviderHost;
            ReportModel = reportModel;
            if (reportModel.File.ProviderType == NetworkReportProvider.kProviderType)
            {
                try
                {
                    // Any exception from getting the provider or the path is swallowed below,
                    // leaving OpenLink null and so CanOpen false.
                    var provider = sourceReportService.GetReportProvider(reportModel.File.ProviderInstanceId, _pluginServiceProviderHost);
                    var networkPath = provider.GetOpenFileNetworkPath(reportModel.File);
                    if (networkPath != null && reportModel.File.Type == ReportSourceFileType.Excel)
                    {
                        OpenLink = $"ms-excel:ofe|u|file:///{networkPath.Replace("\\", "/")}";
                    }
                }
                catch (Exception)
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Picks CSS icon classes from the file type; any type other than Excel or PDF gets a
        /// generic file icon without the large-size class.
        /// </summary>
        private string GetIcon()
        {
            if (ReportModel.File.Type == ReportSourceFileType.Excel)
                return "tree-icon-report fa far fa-lg fa-file-excel";
            if (ReportModel.File.Type == ReportSourceFileType.Pdf)
                return "tree-icon-report fa far fa-lg fa-file-pdf";
            return "tree-icon-report fa far fa-file";
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
