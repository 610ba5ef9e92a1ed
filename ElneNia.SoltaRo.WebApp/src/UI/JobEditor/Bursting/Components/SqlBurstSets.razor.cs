/*
 * A Blazor component that edits the SQL-based burst settings of a job and previews the burst sets
 * that the query produces. On initialization it loads the SQL connection names into the drop-down
 * source and takes the job's SQL burst metadata. Each time parameters are set, it re-reads the
 * job's burst parameter names, and each name becomes one preview grid column. The connection,
 * query and delimiter inputs write straight into that metadata object. OnPreview runs the metadata
 * through the plugin host and contact service, replaces the preview rows, flags parameters missing
 * from the first row and re-renders, and any error goes to the notification service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using ElneNia.SoltaRo.BusinessLayer;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Bursting.Components;
using ElneNia.SoltaRo.Web.Common.UI;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Bursting.Components
{
    public class SqlBurstSets : ComponentBase
    {
        /// <summary>
        /// Source of both the burst metadata and the burst parameter names, so it must be set
        /// before initialization runs.
        /// </summary>
        [Parameter]
        public JobModelRw Job { get; set; }

        [Inject] private IContactService _contactService { get; set; } = null!;

        [Inject] private IDatasourceRepositoryService _datasourceRepositoryService { get; set; } = null!;
        [Inject] private ISourceReportService _sourceReportService { get; set; } = null!;

        [Inject] private IUserScopedPluginServiceProviderHostRw _userScopedpluginServiceProviderHost { get; set; } = null!;
        [Inject] private IDialogService _dialogService { get; set; } = null!;
        [Inject] private IUserNotifyService _notificationService { get; set; } = null!;

        /// <summary>
        /// The object returned by Job.GetMetadata; the render tree's ValueChanged callbacks assign
        /// into it, and OnPreview reads the same instance.
        /// </summary>
        public JobBurstSqlMetadata JobBurstSqlMetadataInstance { get; set; }
        /// <summary>
        /// Starts empty so the grid renders with no rows until a preview runs; OnPreview replaces
        /// the whole list rather than adding to it.
        /// </summary>
        public List<SaveBurstSetModel> PreviewBurstSets { get; set; } = new List<SaveBurstSetModel>();
        /// <summary>
        /// Null until OnParametersSet runs; the column loop in the render tree enumerates it, so
        /// rendering depends on that ordering.
        /// </summary>
        public List<string> BurstParameterNames { get; set; }

        public IEnumerable<SqlSourceItem> SqlSourceList { get; set; }
        /// <summary>
        /// Only updated when a preview returns at least one burst set, so an empty result leaves
        /// the previous warning state in place.
        /// </summary>
        public bool HasMissingFields { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals so Blazor's diff can match frames between
            // renders; the per-parameter column loop below reuses the same numbers on every pass,
            // which the diff treats as repeated siblings.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "property-list");
            builder.AddMarkupContent(2, "<div class=\"category-row\">Settings</div>\r\n\r\n    ");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "option-container");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "option-row");
            builder.AddMarkupContent(7, "<div class=\"option-label\">Connection</div>\r\n            ");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "value-container");
            // The drop-down binds to the friendly name string, which SqlSourceItem uses as both
            // its Value and Text.
            builder.OpenComponent<TelerikDropDownList<SqlSourceItem, string>>(10);
            builder.AddComponentParameter(11, "Data", SqlSourceList);
            builder.AddComponentParameter(12, "Value", JobBurstSqlMetadataInstance.SqlDatasourceFriendlyName);
            builder.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<string>(this, value => JobBurstSqlMetadataInstance.SqlDatasourceFriendlyName = value));
            builder.AddComponentParameter(14, "ValueExpression", (Expression<Func<string>>)(() => JobBurstSqlMetadataInstance.SqlDatasourceFriendlyName));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(15, "\r\n        \r\n        ");

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "option-row");
            builder.AddMarkupContent(18, "<div class=\"option-label\">Query</div>\r\n            ");
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "value-container");
            builder.OpenComponent<TelerikTextArea>(21);
            builder.AddComponentParameter(22, "Value", JobBurstSqlMetadataInstance.SqlQuery);
            builder.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<string>(this, value => JobBurstSqlMetadataInstance.SqlQuery = value));
            builder.AddComponentParameter(24, "ValueExpression", (Expression<Func<string>>)(() => JobBurstSqlMetadataInstance.SqlQuery));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(25, "\r\n        \r\n        ");

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "option-row");
            builder.AddMarkupContent(28, "<div class=\"option-label\">Value List Delimiter</div>\r\n            ");
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "value-container");
            builder.OpenElement(31, "div");
            builder.OpenComponent<TelerikTextBox>(32);
            // Limits the delimiter input to a single character.
            builder.AddComponentParameter(33, "MaxLength", (int?)1);
            builder.AddComponentParameter(34, "Width", "10");
            builder.AddComponentParameter(35, "Value", JobBurstSqlMetadataInstance.ValueDelimiter);
            builder.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, value => JobBurstSqlMetadataInstance.ValueDelimiter = value));
            builder.AddComponentParameter(37, "ValueExpression", (Expression<Func<string>>)(() => JobBurstSqlMetadataInstance.ValueDelimiter));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent(38, "\r\n    ");
            builder.AddMarkupContent(39, "<div class=\"category-row\">Preview</div>\r\n    ");

            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "option-row");
            // The warning element appears only after a preview has set HasMissingFields to true.
            if (HasMissingFields)
            {
                builder.AddMarkupContent(42, "<div class=\"preview-warning\"><i class=\"fa far fa-warning\"></i>Some parameters could not be found in the query. Make sure that column names of the SQL query match the parameter names.</div>");
            }
            builder.CloseElement();

            builder.AddMarkupContent(43, "\r\n    ");

            builder.OpenComponent<TelerikTreeList<SaveBurstSetModel>>(44);
            builder.AddComponentParameter(45, "Resizable", true);
            builder.AddComponentParameter(46, "Pageable", false);
            // The grid receives the current list reference, so after OnPreview assigns a new list,
            // the next render shows the new rows.
            builder.AddComponentParameter(47, "Data", PreviewBurstSets);
            builder.AddComponentParameter(48, "Class", "property-grid-with-header burst-tree-list");
            builder.AddComponentParameter(49, "TreeListToolBarTemplate", (RenderFragment)(toolBarBuilder => { }));
            builder.AddComponentParameter(50, "TreeListColumns", (RenderFragment)(columnsBuilder =>
            {
                columnsBuilder.OpenComponent<TreeListColumn>(51);
                columnsBuilder.AddComponentParameter(52, "Sortable", true);
                columnsBuilder.AddComponentParameter(53, "Editable", false);
                columnsBuilder.AddComponentParameter(54, "Title", "#");
                columnsBuilder.AddComponentParameter(55, "Field", "EntryIndex");
                columnsBuilder.AddComponentParameter(56, "Width", "50px");
                columnsBuilder.AddComponentParameter(57, "TextAlign", (ColumnTextAlign?)ColumnTextAlign.Center);
                columnsBuilder.AddComponentParameter(58, "Resizable", false);
                columnsBuilder.AddAttribute(59, "Template", (RenderFragment<object>)(context => cellBuilder =>
                {
                    cellBuilder.OpenElement(60, "div");
                    cellBuilder.AddAttribute(61, "class", "option");
                    // The row number is the set's position in PreviewBurstSets plus one, so the
                    // third set shows 3. A context that is not in the list gives IndexOf −1 and
                    // shows 0.
                    cellBuilder.AddContent(62, PreviewBurstSets.IndexOf(context as SaveBurstSetModel) + 1);
                    cellBuilder.CloseElement();
                }));
                columnsBuilder.CloseComponent();

                // Adds one read-only column per burst parameter name. The foreach variable is a
                // fresh variable on each iteration, so each column's template captures its own
                // name.
                foreach (var burstParameterName in BurstParameterNames)
                {
                    columnsBuilder.OpenComponent<TreeListColumn>(63);
                    columnsBuilder.AddComponentParameter(64, "Sortable", true);
                    columnsBuilder.AddComponentParameter(65, "Editable", false);
                    columnsBuilder.AddComponentParameter(66, "Title", burstParameterName);
                    columnsBuilder.AddComponentParameter(67, "Width", "250px");
                    columnsBuilder.AddComponentParameter(68, "MaxResizableWidth", 400m);
                    columnsBuilder.AddAttribute(69, "Template", (RenderFragment<object>)(context => cellBuilder =>
                    {
                        // The cell hands both the row's burst set and this column's parameter name
                        // to BurstSetParameterReadOnlyViewModel, which renders that parameter's
                        // value.
                        cellBuilder.OpenComponent<BurstSetParameterReadOnlyViewModel>(70);
                        cellBuilder.AddComponentParameter(71, "BurstSet", context as SaveBurstSetModel);
                        cellBuilder.AddComponentParameter(72, "ParameterName", burstParameterName);
                        cellBuilder.CloseComponent();
                    }));
                    columnsBuilder.CloseComponent();
                }

                columnsBuilder.OpenComponent<TreeListColumn>(73);
                columnsBuilder.AddComponentParameter(74, "Sortable", true);
                columnsBuilder.AddComponentParameter(75, "Editable", false);
                columnsBuilder.AddComponentParameter(76, "Title", "Contact (optional)");
                columnsBuilder.AddComponentParameter(77, "Field", "ContactId");
                columnsBuilder.AddComponentParameter(78, "Width", "250px");
                columnsBuilder.AddComponentParameter(79, "MaxResizableWidth", 400m);
                columnsBuilder.AddAttribute(80, "Template", (RenderFragment<object>)(context => cellBuilder =>
                {
                    cellBuilder.OpenElement(81, "div");
                    cellBuilder.AddAttribute(82, "class", "value-container");
                    cellBuilder.OpenElement(83, "div");
                    cellBuilder.AddAttribute(84, "class", "value-content");
                    // The cast uses ?. so a context that is not a SaveBurstSetModel passes a null
                    // id, and GetContactNameOrEmpty then returns an empty string.
                    cellBuilder.AddContent(85, GetContactNameOrEmpty((context as SaveBurstSetModel)?.ContactId));
                    cellBuilder.CloseElement();
                    cellBuilder.CloseElement();
                }));
                columnsBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            // ToList materializes the connection names once, so the drop-down does not re-run the
            // repository query on each render.
            SqlSourceList = _datasourceRepositoryService.GetConnections<ISQLStoredConnectionRw>(true).Select(x => new SqlSourceItem(x.FriendlyName))
                                                                                                                   .ToList();

            // This must be set before the first render, because BuildRenderTree dereferences it
            // without a null check.
            JobBurstSqlMetadataInstance = Job.GetMetadata<JobBurstSqlMetadata>();
            await base.OnInitializedAsync();
        }

        protected override void OnParametersSet()
        {
            // Re-read on every parameter update, so the preview columns follow changes to the
            // job's burst parameters.
            BurstParameterNames = Job.GetBurstParameterNames().ToList();

            base.OnParametersSet();
        }

        public Task OnPreview()
        {
            try
            {
                // The metadata runs its query through the user-scoped plugin host. If this throws,
                // the catch below leaves the previous preview rows unchanged.
                PreviewBurstSets = JobBurstSqlMetadataInstance.GetBurstSets(_userScopedpluginServiceProviderHost, _contactService);

                // Only the first burst set is inspected, on the assumption that every row carries
                // the same parameter names from the query's columns.
                var firstBurstSet = PreviewBurstSets.FirstOrDefault();
                
                if (firstBurstSet is object)
                {
                    var burstSetParameterNames = firstBurstSet.BurstParameters.Select(x => x.Name).ToList();
                    // Example: the job defines Region and Year, and the first set has only Region;
                    // Except yields Year, so HasMissingFields becomes true. Names present in the
                    // query but not among the job's parameters are not flagged.
                    var missingFields = BurstParameterNames.Except(burstSetParameterNames).ToList();
                    HasMissingFields = missingFields.Any();
                }
                
                // Forces a re-render so the grid and the warning pick up the new list and flag. An
                // exception skips this call, so nothing re-renders from this method.
                StateHasChanged();
            }
            catch (Exception e)
            {
                _notificationService.ShowError(e);
            }
            
            // All of the work is synchronous, so a completed task is returned.
            return Task.CompletedTask;
        }
        
        /// <summary>
        /// Returns an empty string for a null or empty id. It returns null when the service finds
        /// no contact, which renders as nothing. Any lookup exception also becomes an empty string,
        /// so one bad id cannot break rendering of the whole grid.
        /// </summary>
        private string GetContactNameOrEmpty(string contactId)
        {
            try { return string.IsNullOrEmpty(contactId) ? string.Empty : _contactService.GetContact(contactId)?.Name; }
            catch{ return string.Empty; }
        }

        /// <summary>
        /// Drop-down item for one SQL connection. Value and Text are both the friendly name, so the
        /// stored selection and the displayed label are the same string.
        /// </summary>
        public class SqlSourceItem
        {
            public string Value { get; set; }
            public string Text { get; set; }

            public SqlSourceItem(string value)
            {
                Value = value;
                Text = value;
            }
        }
    }
}
