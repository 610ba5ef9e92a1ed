/*
 * Blazor component that shows a job's reports as a two-level tree, with report rows holding their
 * worksheet rows, next to a worksheet detail pane. The whole render tree is built by hand in
 * BuildRenderTree and its helpers. Every change to the job's report list (add, remove, relink,
 * reload, drag-and-drop reorder) goes through Job and then calls LoadReportTree, which rebuilds
 * ReportTreeData from the job and starts a background pass that attaches named-range location
 * hints to each worksheet row. ShowTreeContextMenu stores the clicked report in ActiveItem, and
 * the menu's click handler later reads it. Errors are caught per action and shown through the
 * notification service.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders.Discovery;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.Web.Common.UI;
using ElneNia.SoltaRo.Web.Common.UI.Controls;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using ElneNia.SoltaRo.WebApp.UI.Common.Model;
using ElneNia.SoltaRo.WebApp.UI.Dialogs;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Reports.ViewModels;
using ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.Utils.Service;
using ElneNia.SoltaRo.Web.Common.Utils;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using ContextMenuItem = ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview.ContextMenuItem;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Reports
{
	public partial class ReportsView : ComponentBase
	{
		[Inject]
		private IUserScopedPluginServiceProviderHostRw _pluginServiceProviderHost { get; set; }

		[Inject]
		private ISourceReportRepositoryService _sourceReportRepositoryService { get; set; }

        [Inject]
        private ISideBarService _sideBarService { get; set; }

		[Inject]
		private IJSRuntime JsRuntime { get; set; }

        [Inject]
        private IDialogService _dialogService { get; set; }

		[Inject]
		private IReportParametersDiscoveryService _reportParametersDiscoveryService { get; set; }

		[Inject]
		private ISourceReportService _sourceReportService { get; set; }

		[Inject]
		private IUserNotifyService _notificationService { get; set; }

        [Parameter]
		public JobModelRw Job { get; set; }

		[Parameter]
		public bool IsDataCollection { get; set; }

		/// <summary>
		/// Rebuilt wholesale by LoadReportTree: top-level entries are report nodes, and each holds
		/// its worksheet nodes in Items.
		/// </summary>
		public List<TreeViewModel> ReportTreeData { get; set; } = new List<TreeViewModel>();

		/// <summary>
		/// Bound two-way to the tree list's selection; with single selection mode it holds zero or
		/// one row.
		/// </summary>
		public IEnumerable<TreeViewModel> SelectedTreeItems { get; set; } = new List<TreeViewModel>();

		/// <summary>
		/// Yields a worksheet only when exactly one row is selected and that row is a worksheet; a
		/// selected report row or an empty selection gives null, which is what the detail pane
		/// receives.
		/// </summary>
		public TreeWorksheetViewModel SelectedWorksheetModel =>
			SelectedTreeItems?.Count() == 1
				? SelectedTreeItems.Single() as TreeWorksheetViewModel
				: null;

		/// <summary>
		/// Same rule as SelectedWorksheetModel, but for report rows; the toolbar's Relink and
		/// Remove buttons fall back to this when no report is passed in.
		/// </summary>
		public TreeReportViewModel SelectedReportModel =>
			SelectedTreeItems?.Count() == 1
				? SelectedTreeItems.Single() as TreeReportViewModel
				: null;

		public bool HasSelectedWorksheet => SelectedWorksheetModel != null;

		/// <summary>
		/// True when at least one tree row is selected, whatever its type; it gates the Reload
		/// button.
		/// </summary>
		public bool HasReports => SelectedTreeItems?.Count() > 0;

		public bool HasSelectedReport => SelectedReportModel != null;

		/// <summary>
		/// Drives the loader overlay on the tree; set and cleared by SyncReportWorksheets.
		/// </summary>
		public bool IsTreeLoading { get; set; }

		public List<object> WorksheetOptionsData { get; set; } = new List<object>();

		public List<ContextMenuItem> MenuItems { get; set; }

		/// <summary>
		/// Filled by the reference capture when the component renders; it is used to show and hide
		/// the menu at the cursor.
		/// </summary>
		public TelerikContextMenu<ContextMenuItem> ReportsContextMenuRef { get; set; }

		public TelerikTreeList<TreeViewModel> TreeReportsRef { get; set; }

		/// <summary>
		/// The report the context menu was last opened for; TreeContextMenuClickHandler runs every
		/// command against it, so it must be set before the menu is shown.
		/// </summary>
		public TreeReportViewModel ActiveItem { get; set; }

		public bool SelectDialogMultiSelect { get; set; }

		public List<ReportSourceFileType> SelectDialogFileFilters { get; set; }
        /// <summary>
        /// Kept apart from MenuItems so its Disabled flag can be switched per report each time the
        /// menu opens.
        /// </summary>
        private ContextMenuItem _openMenu;

		/// <summary>
		/// Wraps all content in an Error component. The sequence numbers are fixed literals per
		/// position, and each builder method uses its own range (0–8 here, 10–33, 40–90, 100–111,
		/// 120–162) so the diffing stays stable.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<Error>(0);
			builder.AddAttribute(1, "ChildContent", (RenderFragment)(errorBuilder =>
			{
				errorBuilder.OpenComponent<ComponentSection>(2);
				errorBuilder.AddComponentParameter(3, "Class", "job-reports-container");
				errorBuilder.AddComponentParameter(4, "Title", "Report Selection");
				errorBuilder.AddComponentParameter(5, "HelpText", HelpConstants.JobReportsTreeText);
				errorBuilder.AddComponentParameter(6, "HelpVideo", HelpConstants.JobReportsTreeVideo);
				errorBuilder.AddComponentParameter(7, "HelpLink", HelpConstants.JobReportsTreeLink);
				errorBuilder.AddAttribute(8, "ChildContent", (RenderFragment)BuildSectionContent);
				errorBuilder.CloseComponent();
			}));
			builder.CloseComponent();
		}

		private void BuildSectionContent(RenderTreeBuilder builder)
		{
			// A single context menu is rendered once, outside the tree, and positioned at the
			// click point through ShowAsync instead of being attached to a row.
			builder.OpenComponent<TelerikContextMenu<ContextMenuItem>>(10);
			builder.AddComponentParameter(11, "Class", "k-context-menu");
			builder.AddComponentParameter(12, "Data", MenuItems);
			builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<ContextMenuItem>(this, TreeContextMenuClickHandler));
			builder.AddComponentReferenceCapture(14, value => ReportsContextMenuRef = (TelerikContextMenu<ContextMenuItem>)value);
			builder.CloseComponent();

			builder.OpenComponent<TelerikSplitter>(15);
			builder.AddComponentParameter(16, "Height", "100%");
			builder.AddComponentParameter(17, "Width", "100%");
			builder.AddComponentParameter(18, "Class", "job-reports-splitter");
			builder.AddAttribute(19, "SplitterPanes", (RenderFragment)(panesBuilder =>
			{
				panesBuilder.OpenComponent<SplitterPane>(20);
				panesBuilder.AddComponentParameter(21, "Size", "300px");
				panesBuilder.AddComponentParameter(22, "Min", "10%");
				panesBuilder.AddComponentParameter(23, "Max", "50%");
				panesBuilder.AddComponentParameter(24, "Collapsible", false);
				panesBuilder.AddComponentParameter(25, "Class", "job-reports-splitter-tree");
				panesBuilder.AddAttribute(26, "ChildContent", (RenderFragment)BuildTreePane);
				panesBuilder.CloseComponent();

				panesBuilder.OpenComponent<SplitterPane>(27);
				panesBuilder.AddComponentParameter(28, "Class", "job-reports-splitter-content");
				panesBuilder.AddAttribute(29, "ChildContent", (RenderFragment)(contentBuilder =>
				{
					// The right pane gets the worksheet selected in the tree; when a report row or
					// nothing is selected it gets null.
					contentBuilder.OpenComponent<Components.WorksheetView>(30);
					contentBuilder.AddComponentParameter(31, "Job", Job);
					contentBuilder.AddComponentParameter(32, "IsDataCollection", IsDataCollection);
					contentBuilder.AddComponentParameter(33, "SelectedWorksheetModel", SelectedWorksheetModel);
					contentBuilder.CloseComponent();
				}));
				panesBuilder.CloseComponent();
			}));
			builder.CloseComponent();
		}

		private void BuildTreePane(RenderTreeBuilder builder)
		{
			builder.OpenElement(40, "div");
			builder.AddAttribute(41, "class", "job-reports-tree-container");

			builder.OpenComponent<TelerikLoaderContainer>(42);
			builder.AddComponentParameter(43, "Visible", IsTreeLoading);
			builder.AddComponentParameter(44, "Text", "Please wait...");
			builder.CloseComponent();

			// Tree list over ReportTreeData; rows can be dragged, and drops are handled by
			// OnRowDropHandler, which rewrites the worksheet order.
			builder.OpenComponent<TelerikTreeList<TreeViewModel>>(45);
			builder.AddComponentParameter(46, "Data", ReportTreeData);
			builder.AddComponentParameter(47, "SelectionMode", TreeListSelectionMode.Single);
			builder.AddComponentParameter(48, "OnRowDrop", EventCallback.Factory.Create<TreeListRowDropEventArgs<TreeViewModel>>(this, OnRowDropHandler));
			builder.AddComponentParameter(49, "RowDraggable", true);
			// Expansion arrows come from each view model's HasChildren property.
			builder.AddComponentParameter(50, "HasChildrenField", "HasChildren");
			builder.AddComponentParameter(51, "Class", "job-reports-tree");
			builder.AddComponentParameter(52, "SelectedItems", SelectedTreeItems);
			// Writes the tree's new selection back so the Selected* properties and button states
			// follow it on the next render.
			builder.AddComponentParameter(53, "SelectedItemsChanged", EventCallback.Factory.Create<IEnumerable<TreeViewModel>>(this, value =>
			{
				SelectedTreeItems = value;
			}));
			builder.AddAttribute(54, "NoDataTemplate", (RenderFragment)BuildNoDataTemplate);
			builder.AddAttribute(55, "TreeListColumns", (RenderFragment)(columnsBuilder =>
			{
				columnsBuilder.OpenComponent<TreeListColumn>(56);
				columnsBuilder.AddComponentParameter(57, "Editable", false);
				columnsBuilder.AddComponentParameter(58, "Expandable", true);
				columnsBuilder.AddComponentParameter(59, "Field", "Name");
				// Each row's data item arrives as object; BuildTreeNode decides by runtime type
				// whether to draw a report row or a worksheet row.
				columnsBuilder.AddAttribute(60, "Template", (RenderFragment<object>)(context => nodeBuilder => BuildTreeNode(nodeBuilder, context)));
				columnsBuilder.CloseComponent();
			}));
			// Null until the first render completes, which is why LoadReportTree uses a
			// null-conditional call on it.
			builder.AddComponentReferenceCapture(61, value => TreeReportsRef = (TelerikTreeList<TreeViewModel>)value);
			builder.CloseComponent();

			builder.OpenElement(62, "div");
			builder.AddAttribute(63, "class", "tree-btns");

			builder.OpenComponent<TelerikButton>(64);
			builder.AddComponentParameter(65, "Title", "Add a Report");
			builder.AddComponentParameter(66, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowReportSelection));
			builder.AddComponentParameter(67, "Class", "tree-btn");
			builder.AddAttribute(68, "ChildContent", (RenderFragment)(iconBuilder => iconBuilder.AddMarkupContent(69, "<i class=\"fa far fa-plus\"></i>")));
			builder.CloseComponent();

			builder.OpenComponent<TelerikButton>(70);
			builder.AddComponentParameter(71, "Title", "Relink Report");
			// Passes null so RepointReport falls back to the currently selected report.
			builder.AddComponentParameter(72, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RepointReport(null)));
			builder.AddComponentParameter(73, "Class", "tree-btn");
			// Enabled only when exactly one report row is selected.
			builder.AddComponentParameter(74, "Enabled", HasSelectedReport);
			builder.AddAttribute(75, "ChildContent", (RenderFragment)(iconBuilder => iconBuilder.AddMarkupContent(76, "<i class=\"fa far fa-share\"></i>")));
			builder.CloseComponent();

			builder.OpenComponent<TelerikButton>(77);
			builder.AddComponentParameter(78, "Title", "Reload Reports");
			builder.AddComponentParameter(79, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SyncReportWorksheets));
			builder.AddComponentParameter(80, "Class", "tree-btn");
			builder.AddComponentParameter(81, "Enabled", HasReports);
			builder.AddAttribute(82, "ChildContent", (RenderFragment)(iconBuilder => iconBuilder.AddMarkupContent(83, "<i class=\"fa far fa-sync\"></i>")));
			builder.CloseComponent();

			builder.OpenComponent<TelerikButton>(84);
			builder.AddComponentParameter(85, "Title", "Remove Report");
			// Passes null so DeleteReport falls back to the currently selected report.
			builder.AddComponentParameter(86, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteReport(null)));
			builder.AddComponentParameter(87, "Class", "tree-btn");
			builder.AddComponentParameter(88, "Enabled", HasSelectedReport);
			builder.AddAttribute(89, "ChildContent", (RenderFragment)(iconBuilder => iconBuilder.AddMarkupContent(90, "<i class=\"fa far fa-trash\"></i>")));
			builder.CloseComponent();

			builder.CloseElement();

			builder.CloseElement();
		}

		/// <summary>
		/// Shown by the tree list when ReportTreeData is empty, and offers the same add action as
		/// the toolbar's plus button.
		/// </summary>
		private void BuildNoDataTemplate(RenderTreeBuilder builder)
		{
			builder.OpenElement(100, "div");
			builder.AddAttribute(101, "class", "nodata-section");
			builder.AddMarkupContent(102, "<div class=\"nodata-text\">Begin by adding a report</div>");
			builder.OpenComponent<TelerikButton>(103);
			builder.AddComponentParameter(104, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowReportSelection));
			builder.AddComponentParameter(105, "Title", "Add a Report");
			builder.AddComponentParameter(106, "FillMode", "flat");
			builder.AddComponentParameter(107, "Rounded", "lg");
			builder.AddComponentParameter(108, "Size", "lg");
			builder.AddAttribute(109, "ChildContent", (RenderFragment)(contentBuilder =>
			{
				contentBuilder.AddMarkupContent(110, "<i class=\"fa far fa-plus\"></i>");
				contentBuilder.AddMarkupContent(111, "<span>Add a Report</span>");
			}));
			builder.CloseComponent();
			builder.CloseElement();
		}

		/// <summary>
		/// Renders one tree row. Report rows get an icon, a name with its display path as tooltip,
		/// an optional dynamic-path marker, an optional warning button and a "more options" button.
		/// Worksheet rows get an include checkbox and the name. Any other type renders nothing.
		/// </summary>
		private void BuildTreeNode(RenderTreeBuilder builder, object context)
		{
			if (context is TreeReportViewModel reportViewModel)
			{
				builder.OpenElement(120, "div");
				builder.AddAttribute(121, "class", "job-report-tree-report");
				// Suppresses the browser's own context menu so the right-click can open the
				// component's menu instead.
				builder.AddEventPreventDefaultAttribute(122, "oncontextmenu", true);
				builder.AddAttribute(123, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => ShowTreeContextMenu(e, reportViewModel)));

				builder.OpenElement(124, "i");
				builder.AddAttribute(125, "class", "tree-report-icon " + reportViewModel.Icon);
				builder.CloseElement();

				builder.OpenElement(126, "div");
				builder.AddAttribute(127, "class", "tree-report-name");
				builder.AddAttribute(128, "title", reportViewModel.DisplayPath);
				builder.AddContent(129, reportViewModel.Name);
				builder.CloseElement();

				// The lightning icon appears only when the report file has a non-empty
				// "DynamicPath" property.
				if (!string.IsNullOrEmpty(reportViewModel.ReportModel.File.FileProperties.GetValueOrDefault("DynamicPath")))
					builder.AddMarkupContent(130, "<i class=\"tree-report-icon fa far fa-bolt\" title=\"This report uses a dynamic report path.\"></i>");

				// The warning button opens the fix-report drawer; closing that drawer
				// re-initialises the whole component.
				if (reportViewModel.HasProviderErrors)
				{
					builder.OpenElement(131, "div");
					builder.AddAttribute(132, "class", "tree-report-link report-warning");
					builder.OpenComponent<TelerikButton>(133);
					builder.AddComponentParameter(134, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnShowProviderError(reportViewModel)));
					builder.AddComponentParameter(135, "Title", "Fix report");
					builder.AddComponentParameter(136, "FillMode", "flat");
					builder.AddComponentParameter(137, "Size", "sm");
					builder.AddAttribute(138, "ChildContent", (RenderFragment)(iconBuilder => iconBuilder.AddMarkupContent(139, "<i class=\"fa far fa-warning\"></i>")));
					builder.CloseComponent();
					builder.CloseElement();
				}

				builder.OpenElement(140, "div");
				builder.AddAttribute(141, "class", "tree-report-link");
				builder.OpenComponent<TelerikButton>(142);
				// The ellipsis button opens the same context menu as a right-click, at the
				// button's click coordinates.
				builder.AddComponentParameter(143, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, e => ShowTreeContextMenu(e, reportViewModel)));
				builder.AddComponentParameter(144, "Title", "More Options...");
				builder.AddComponentParameter(145, "FillMode", "flat");
				builder.AddComponentParameter(146, "Size", "sm");
				builder.AddAttribute(147, "ChildContent", (RenderFragment)(iconBuilder => iconBuilder.AddMarkupContent(148, "<i class=\"fa far fa-ellipsis\"></i>")));
				builder.CloseComponent();
				builder.CloseElement();

				builder.CloseElement();
				return;
			}

			if (context is TreeWorksheetViewModel worksheetViewModel)
			{
				builder.OpenElement(150, "div");
				builder.AddAttribute(151, "class", "job-report-tree-worksheet");
				// The browser menu is suppressed on worksheet rows too, but no handler is
				// attached, so right-clicking a worksheet opens nothing.
				builder.AddEventPreventDefaultAttribute(152, "oncontextmenu", true);

				// Worksheets that can be excluded get a live checkbox bound to IsIncluded. The
				// others show a checked, disabled box, since they are always included.
				if (worksheetViewModel.CanExclude)
				{
					builder.OpenComponent<TelerikCheckBox<bool>>(153);
					builder.AddComponentParameter(154, "Class", "job-report-tree-worksheet-checkbox");
					builder.AddComponentParameter(155, "Value", worksheetViewModel.IsIncluded);
					builder.AddComponentParameter(156, "ValueChanged", EventCallback.Factory.Create<bool>(this, value =>
					{
						worksheetViewModel.IsIncluded = value;
					}));
					// Supplies the expression that identifies the bound property, as @bind-Value
					// would generate for an input component.
					builder.AddComponentParameter(157, "ValueExpression", (System.Linq.Expressions.Expression<Func<bool>>)(() => worksheetViewModel.IsIncluded));
					builder.CloseComponent();
				}
				else
				{
					builder.OpenComponent<TelerikCheckBox<bool>>(158);
					builder.AddComponentParameter(159, "Class", "job-report-tree-worksheet-checkbox");
					builder.AddComponentParameter(160, "Value", true);
					builder.AddComponentParameter(161, "Enabled", false);
					builder.CloseComponent();
				}

				builder.AddContent(162, worksheetViewModel.Name);
				builder.CloseElement();
			}
		}

		/// <summary>
		/// Builds the context menu entries, then the tree. The command names here must match the
		/// strings tested in TreeContextMenuClickHandler. The entries built with true sit between
		/// groups of commands and carry no command. This method is also called again from the
		/// fix-report drawer's close callback, which rebuilds both the menu list and the tree.
		/// </summary>
		protected override void OnInitialized()
		{
			try
			{
				_openMenu = new ContextMenuItem("OPEN", "Open", "fa-up-right-from-square");
                MenuItems = new List<ContextMenuItem>
				{
					_openMenu,
                    new ContextMenuItem("DOWNLOAD", "Download", "fa-download"),
					new ContextMenuItem(true),
					new ContextMenuItem("RENAME", "Rename", "fa-input-text"),
					new ContextMenuItem("REPOINT", "Relink", "fa-share"),
					new ContextMenuItem(true),
					new ContextMenuItem("DELETE", "Remove", "fa-trash"),
					new ContextMenuItem(true),
					new ContextMenuItem("PROPERTIES", "Properties", "fa-circle-info"),
				};

				// Any failure, such as a worksheet pointing at a report missing from Job.Reports,
				// is shown as a notification instead of breaking the component.
				LoadReportTree();
			}
			catch (Exception ex)
			{
				_notificationService.ShowError(ex);
			}
		}

        /// <summary>
        /// Records the clicked report for the later menu command, disables Open when the report
        /// cannot be opened in a tab, and shows the menu at the mouse's client coordinates. A null
        /// report returns before the menu is shown.
        /// </summary>
        public async Task ShowTreeContextMenu(MouseEventArgs e, TreeReportViewModel clickedItem)
		{
			try
			{
				ActiveItem = clickedItem;

				if (ActiveItem == null)
					return;

				_openMenu.Disabled = !(ActiveItem?.CanOpen ?? false);

                await ReportsContextMenuRef.ShowAsync(e.ClientX, e.ClientY);
			}
			catch (Exception ex)
			{
				_notificationService.ShowError(ex);
			}
		}

        /// <summary>
        /// Hides the menu first, then dispatches on the item's command name against ActiveItem.
        /// Names that match no branch do nothing.
        /// </summary>
        private async Task TreeContextMenuClickHandler(ContextMenuItem itm)
		{
			try
			{
				await ReportsContextMenuRef.HideAsync();

				if (ActiveItem == null)
					return;

				if (itm.CommandName == "OPEN")
					await LaunchReport(ActiveItem);
				else if (itm.CommandName == "DOWNLOAD")
					await DownloadReport(ActiveItem);
				else if (itm.CommandName == "RENAME")
					await RenameReport(ActiveItem);
				else if (itm.CommandName == "DELETE")
					await DeleteReport(ActiveItem);
				else if (itm.CommandName == "REPOINT")
					await RepointReport(ActiveItem);
				else if (itm.CommandName == "PROPERTIES")
					await ViewPropertiesReport(ActiveItem);
			}
			catch (Exception ex)
			{
				_notificationService.ShowError(ex);
			}
		}

		/// <summary>
		/// Walks the job's worksheets in order and groups consecutive worksheets of the same report
		/// under one report node. A report whose worksheets are not adjacent gets a separate node
		/// for each run, so worksheets [A1, A2, B1, A3] give nodes A(A1, A2), B(B1), A(A3). Reports
		/// with no worksheets get no node, and every report node is created together with its first
		/// worksheet, so Items is never empty.
		/// </summary>
		private void LoadReportTree()
		{
			var items = new List<TreeViewModel>();

			var worksheets = Job.GetWorksheets();

			TreeReportViewModel report = null;

			foreach (var worksheetModel in worksheets)
			{
				var reportModel = Job.Reports.FirstOrDefault(x => x.Id == worksheetModel.ReportId);

				// Aborts the whole rebuild when a worksheet refers to a report id that Job.Reports
				// does not contain.
				if (reportModel == null)
					throw new Exception($"Missing Report Model '{worksheetModel.ReportId}'");

				if (report == null || report.Id != reportModel.Id)
				{
					report = new TreeReportViewModel(reportModel, _sourceReportService, _sourceReportRepositoryService, _pluginServiceProviderHost);
					items.Add(report);
				}

				report.Items.Add(new TreeWorksheetViewModel(reportModel, worksheetModel));
			}

			ReportTreeData = items;

			// Expands every top-level node. This is not awaited, and it is skipped before the
			// first render because the tree reference is still null.
			TreeReportsRef?.SetStateAsync(new TreeListState<TreeViewModel>
			{
				ExpandedItems = new List<TreeViewModel>(ReportTreeData),
			});

			// Select table...
			var selectReport = ReportTreeData.OfType<TreeReportViewModel>().FirstOrDefault();
			// Selects the first worksheet of the first report. When there is none,
			// SelectedTreeItems is left as it was.
			var selectTable = selectReport?.Items.FirstOrDefault();

			if (selectTable != null)
				SelectedTreeItems = new List<TreeViewModel> { selectTable };

			// Fire-and-forget, so fetching workbook metadata does not hold up rendering.
			// LoadLocationHints reports its own errors through InvokeAsync because it runs off the
			// renderer's context.
			Task.Run(async () =>
			{
				await LoadLocationHints();
			});
		}

		/// <summary>
		/// Works in two passes. First it fetches workbook metadata for every report, keeping an
		/// empty item named after the report when no provider settings exist or discovery fails.
		/// Then, for each worksheet, it combines that sheet's named ranges with the workbook-level
		/// ones and assigns them to the matching worksheet node, found by ids in the current
		/// ReportTreeData.
		/// </summary>
		private async Task LoadLocationHints()
		{
			try
			{
				var reportVariables = new Dictionary<ReportModel, WorkbookVariableItem>();

				foreach (var reportModel in Job.Reports)
				{
					// The placeholder ensures every report has an entry, so the lookups in the
					// second pass never miss a key.
					reportVariables[reportModel] = new WorkbookVariableItem(reportModel.Name);

					if (!_sourceReportRepositoryService.HasSourceReportProviderSettings(reportModel.File.ProviderInstanceId))
						continue;

					try
					{
						reportVariables[reportModel] = await _reportParametersDiscoveryService.GetWorksheetMetadata(reportModel);
					}
					catch (Exception)
					{
						// This will occur if something is misconfigured.  We don't want to error out because users may
						// have already changed the focus and don't want to be interrupted if they are doing something.
						continue;
					}
				}

				var worksheets = Job.GetWorksheets();

				foreach (var worksheetModel in worksheets)
				{
					var locationHints = new List<LocationHint>();

					var reportModel = Job.Reports.FirstOrDefault(x => x.Id == worksheetModel.ReportId);

					if (reportModel == null)
						throw new Exception($"Missing Report Model '{worksheetModel.ReportId}'");

					// Sheet metadata is matched by worksheet name. With no match, only the
					// workbook-level ranges are used.
					var worksheet = reportVariables[reportModel].Worksheets.FirstOrDefault(x => x.SheetName == worksheetModel.Name);

					// For a sheet "Sales" with range X, in a report "Budget" with workbook range
					// Y, this gives two hints: X under "Named Range (Sales)" with SheetName
					// "Sales", and Y under "Named Range (Budget)" with a null SheetName.
					var worksheetLocationHints = worksheet?.NamedRanges.Select(x => new LocationHint
					{
						Category = $"Named Range ({worksheetModel.Name})",
						SheetName = worksheetModel.Name,
						Location = x,
					}).ToList() ?? new List<LocationHint>();

					locationHints.AddRange(worksheetLocationHints);

					var reportLocationHints = reportVariables[reportModel].NamedRanges.Select(x => new LocationHint
					{
						Category = $"Named Range ({reportModel.Name})",
						SheetName = null,
						Location = x,
					}).ToList();

					locationHints.AddRange(reportLocationHints);

					// The tree may have been rebuilt while metadata was loading, so view models
					// are looked up by id rather than held from the earlier build. When none is
					// found, the hints are dropped.
					var reportVm = ReportTreeData.OfType<TreeReportViewModel>().FirstOrDefault(x => x.ReportModel.Id == reportModel.Id);
					var worksheetVm = reportVm?.Items?.OfType<TreeWorksheetViewModel>().FirstOrDefault(x => x.WorksheetModel.Id == worksheetModel.Id);

					if (worksheetVm != null)
						worksheetVm.LocationHints = locationHints;
				}
			}
			catch (Exception ex)
			{
				// Marshals the notification onto the renderer's synchronisation context, since
				// this code runs on a Task.Run thread.
				await InvokeAsync(() =>
				{
					_notificationService.ShowError(ex);
				});
			}
		}

		/// <summary>
		/// Opens the report's link in a new browser tab when it can be opened; otherwise it
		/// downloads the file instead.
		/// </summary>
		private async Task LaunchReport(TreeReportViewModel reportViewModel)
		{
			try
			{
				if (reportViewModel.CanOpen)
					await JsRuntime.LaunchNewTab(reportViewModel.OpenLink);
				else
					await DownloadReport(reportViewModel);
			}
			catch (Exception ex)
			{
				await InvokeAsync(() =>
				{
					_notificationService.ShowError(ex);
				});
			}
		}

		/// <summary>
		/// Loads the file through the provider instance recorded on the report, copies the returned
		/// stream into a byte array and hands it to the browser with the provider's MIME type and
		/// file name. The bytes are copied before the using block disposes the stream factory. A
		/// stream of any type other than MemoryStream yields null from the cast, and the resulting
		/// exception is shown as a notification.
		/// </summary>
		private async Task DownloadReport(TreeReportViewModel reportViewModel)
		{
			try
			{
				using (var streamFactory = new StreamFactory())
				{
					var reportProvider = _sourceReportService.GetReportProvider(reportViewModel.ReportModel.File.ProviderInstanceId, _pluginServiceProviderHost);

					var result = await reportProvider.LoadReport(streamFactory, reportViewModel.ReportModel.File);

					var content = (result.Stream as MemoryStream).ToArray();

					FileExporter.Save(JsRuntime, content, result.ReportFile.MimeType, result.ReportFile.Filename);
				}
			}
			catch (Exception ex)
			{
				await InvokeAsync(() =>
				{
					_notificationService.ShowError(ex);
				});
			}
		}

        private async Task RenameReport(TreeReportViewModel reportViewModel = null)
		{
			try
			{
				// If triggering from a context menu, we might not have Selected reference.
				var vm = reportViewModel ?? SelectedReportModel;

				if (vm == null)
					return;

				// The prompt is pre-filled with the current name. A null or empty answer leaves
				// the name unchanged.
				var name = await _notificationService.ShowPrompt("New Name:", "Rename", vm.ReportModel.Name);

				if (string.IsNullOrEmpty(name))
					return;

				// Only the model is changed; StateHasChanged re-renders without rebuilding the
				// tree.
				vm.ReportModel.Name = name;

				StateHasChanged();
			}
			catch (Exception ex)
			{
				_notificationService.ShowError(ex);
			}
		}

        private async Task DeleteReport(TreeReportViewModel reportViewModel = null)
		{
			try
			{
				// If triggering from a context menu, we might not have Selected reference.
				var vm = reportViewModel ?? SelectedReportModel;

				if (vm == null)
					return;

				// Removal happens only after the user confirms; Job.RemoveReport then drops the
				// report and the tree is rebuilt from the job.
				var proceed =
					await _notificationService.ShowConfirm("Remove Report",
						$"Are you sure you want to remove the report '{vm.Name}'?");

				if (!proceed)
					return;

				Job.RemoveReport(vm.ReportModel);

				LoadReportTree();
			}
			catch (Exception ex)
			{
				_notificationService.ShowError(ex);
			}
		}

		private async Task RepointReport(TreeReportViewModel reportViewModel = null)
		{
			try
			{
				// If triggering from a context menu, we might not have Selected reference.
				var vm = reportViewModel ?? SelectedReportModel;

				if (vm == null)
					return;

				// Template files are offered only outside data-collection jobs; data-collection
				// jobs accept macro-enabled workbooks only.
				var fileFilters = !IsDataCollection
					? new List<ReportSourceFileType> { ReportSourceFileType.ExcelMacroEnabled, ReportSourceFileType.ExcelMacroEnabledTemplate }
					: new List<ReportSourceFileType> { ReportSourceFileType.ExcelMacroEnabled };

				// Single-selection dialog; awaiting Result waits until the dialog closes.
				var result = await _dialogService.Show<SelectReportDialog>("Select a Report", new DialogParameters
				{
					["AllowMultiSelect"] = false,
					["FileFilters"] = fileFilters,
				}, dialogOptions: new DialogOptions
				{
					FullWidth = true,
					BackdropClick = true,
					CloseOnEscapeKey = true,
				}).Result;

				if (result.Canceled)
					return;

				// Anything other than a successful completion result is treated as a cancel.
				if (!(result.Data is SelectReportDialog.CompleteEventArgs resultData) || !resultData.Success)
					return;

				// Only the first selected file is used to relink.
				var reportFile = resultData.ReportFiles.FirstOrDefault();

				if (reportFile == null)
					return;

				await vm.ReportModel.RepointReport(reportFile, _sourceReportService, _pluginServiceProviderHost);

				// Clears cached discovery results so the next hint load reads the newly linked
				// file rather than the old one.
				_reportParametersDiscoveryService.ClearCache();

				LoadReportTree();
			}
			catch (Exception ex)
			{
				_notificationService.ShowError(ex);
			}
		}

		/// <summary>
		/// Opens the properties drawer for the given report and returns a completed task, since
		/// nothing here is awaited. A null report opens nothing. The drawer may change the report,
		/// so closing it triggers a re-render on the renderer's context.
		/// </summary>
		private Task ViewPropertiesReport(TreeReportViewModel reportViewModel = null)
		{
			try
			{
				if (reportViewModel == null)
					return Task.CompletedTask;

				var sideBarOption = new SideBarOptions
				{
					ComponentType = typeof(Components.ReportPropertiesDialog),
					Parameters = new Dictionary<string, object>
					{
						["AllowDynamicPath"] = !IsDataCollection,
						["ReportViewModel"] = reportViewModel,
						["ParameterNames"] = Job.GetJobParameterNames().ToList(),
					},
					Title = "Report Properties",
					ShowSave = false,
					SaveCallback = null,
					CloseCallback = async () =>
					{
						await InvokeAsync(StateHasChanged);
					},
				};

				_sideBarService.OpenDrawer(sideBarOption);
			}
			catch (Exception ex)
			{
				_notificationService.ShowError(ex);
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// Shows the loader, clears the discovery cache, lets the job resync its worksheets with
		/// the report files, then rebuilds the tree. The finally block hides the loader even when
		/// the sync throws.
		/// </summary>
		private async Task SyncReportWorksheets()
		{
			try
			{
				IsTreeLoading = true;

				// Clear Report Cache.
				_reportParametersDiscoveryService.ClearCache();

				await Job.SyncReportWorksheets(_sourceReportService, _pluginServiceProviderHost);

				LoadReportTree();
			}
			catch (Exception ex)
			{
				_notificationService.ShowError(ex);
			}
			finally
			{
				IsTreeLoading = false;
			}
		}

		private async Task ShowReportSelection()
		{
			try
			{
				// Determine if we have anything configured first...
				var reportProviderConfigurationCount = _sourceReportRepositoryService.GetSourceReportProviderSettings().Count;

				if (reportProviderConfigurationCount == 0)
					throw new Exception($"No report providers are configured. First configure a report provider in the Integrations screen.");

				var fileFilters = !IsDataCollection
					? new List<ReportSourceFileType> { ReportSourceFileType.ExcelMacroEnabled, ReportSourceFileType.ExcelMacroEnabledTemplate }
					: new List<ReportSourceFileType> { ReportSourceFileType.ExcelMacroEnabled };

				// Multi-selection dialog using the same file filters as relinking.
				var result = await _dialogService.Show<SelectReportDialog>("Select a Report", new DialogParameters
				{
					["AllowMultiSelect"] = true,
					["FileFilters"] = fileFilters,
				}, dialogOptions: new DialogOptions
				{
					BackdropClick = true,
					CloseOnEscapeKey = true,
				}).Result;					

				if (result.Canceled)
					return;

				if (!(result.Data is SelectReportDialog.CompleteEventArgs resultData) || !resultData.Success)
					return;

				// Each chosen file is added in selection order, and the tree is rebuilt once after
				// all of them.
				foreach (var reportFile in resultData.ReportFiles)
					await Job.AddReport(reportFile, _sourceReportService, _pluginServiceProviderHost);

				LoadReportTree();
			}
			catch (Exception ex)
			{
				_notificationService.ShowError(ex);
			}
		}

		private async Task OnFilesSelected(SelectReportDialog.CompleteEventArgs resultData)
		{
			try
			{
				if (resultData == null || !resultData.Success)
					return;

				foreach (var reportFile in resultData.ReportFiles)
					await Job.AddReport(reportFile, _sourceReportService, _pluginServiceProviderHost);

				LoadReportTree();
			}
			catch (Exception ex)
			{
				_notificationService.ShowError(ex);
			}
		}

		/// <summary>
		/// Reorders worksheets by drag and drop. Dragging a report moves all its worksheets;
		/// dragging a worksheet moves only that one. The moved items are taken out of the flat
		/// worksheet order and reinserted before or after the drop target. The new order is then
		/// written to the job and the tree is regrouped. For order [A1, A2, B1], dragging A1 after
		/// B1 gives [A2, B1] and index 1, then 2 after the increment, so the result is [A2, B1, A1]
		/// and the nodes are A(A2), B(B1), A(A1).
		/// </summary>
		private void OnRowDropHandler(TreeListRowDropEventArgs<TreeViewModel> args)
		{
			try
			{
				var item = args.Item;
				var destination = args.DestinationItem;

				var items = new List<TreeWorksheetViewModel>();

				if (item is TreeReportViewModel reportItem)
				{
					items.AddRange(reportItem.Items);
				}
				else if (item is TreeWorksheetViewModel worksheetItem)
				{
					items.Add(worksheetItem);
				}

				// A drop on a report row targets that report's first worksheet.
				if (destination is TreeReportViewModel destinationReport)
					destination = destinationReport.Items.First();

				var destinationWorksheet = destination as TreeWorksheetViewModel;

				var worksheetModels = ReportTreeData.OfType<TreeReportViewModel>()
					.SelectMany(x => x.Items)
					.ToList();

                items.ForEach(x => worksheetModels.Remove(x));

				// When the target is missing or is one of the moved rows, such as a report dropped
				// onto itself, the index is -1 and nothing changes.
				var index = worksheetModels.IndexOf(destinationWorksheet);

				if (index == -1)
					return;

				if (args.DropPosition == TreeListRowDropPosition.After)
					index++;

				// After the increment the index can equal Count, which InsertRange accepts as
				// appending at the end.
				index = Math.Max(0, Math.Min(worksheetModels.Count, index));

				worksheetModels.InsertRange(index, items);

				var result = worksheetModels.Select(x => x.WorksheetModel).ToList();

				// The job's worksheet order is the source of truth; LoadReportTree rebuilds the
				// nodes from it.
				Job.SetWorksheets(result);
				LoadReportTree();
			}
			catch (Exception ex)
			{
				_notificationService.ShowError(ex);
			}
		}

		/// <summary>
		/// Opens the fix-report drawer for a report with provider errors. On close it reruns
		/// OnInitialized on the renderer's context, which rebuilds the menu, reloads the tree from
		/// the job and restarts hint loading, then re-renders.
		/// </summary>
		private void OnShowProviderError(TreeReportViewModel reportViewModel)
		{
			var sideBarOption = new SideBarOptions
			{
				ComponentType = typeof(Components.FixReportDialog),
				Parameters = new Dictionary<string, object>
				{
					["ReportViewModel"] = reportViewModel,
				},
				Title = "Fix Report Provider",
				ShowSave = false,
				CloseCallback = async () =>
				{
					await InvokeAsync(() =>
					{
						OnInitialized();
						StateHasChanged();
					});
				},
				SaveCallback = null,
			};

			_sideBarService.OpenDrawer(sideBarOption);
		}
	}
}
