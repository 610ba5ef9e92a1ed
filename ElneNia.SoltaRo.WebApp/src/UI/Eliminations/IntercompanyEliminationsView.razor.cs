/*
 * Presents a screen where the user picks an intercompany-enabled cube, a member for each of its
 * session dimensions and a consolidation hierarchy, then finds intercompany balances, generates
 * journals from them or exports them to PDF or Excel. OnParametersSetAsync checks the connections,
 * builds the cube list and reads saved selections from browser local storage, then assigns
 * SelectedIntercompanyCubeId, whose setter queues a chained reload that loads the cube and
 * restores saved choices. Session and hierarchy changes are saved back and, when they differ from
 * what was saved, discard loaded rows. The rows, their cached source records and the hash of the
 * selections behind them are cleared together.
 */
using System.Collections.ObjectModel;
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Elements;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Execution.Export;
using ElneNia.SoltaRo.Framework.Data.Interco;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.Utils;
using ElneNia.SoltaRo.WebApp.UI.Eliminations.Utils;
using ElneNia.SoltaRo.WebApp.UI.Eliminations.ViewModel;
using ElneNia.SoltaRo.WebApp.UI.Journals.ViewModel;
using ElneNia.Utils.Static;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.DataSource;

namespace ElneNia.SoltaRo.WebApp.UI.Eliminations
{
    public partial class IntercompanyEliminationsView : ComponentBase
    {
        [Inject] private IConfigurationDatabaseService _configurationDatabaseService { get; set; }

        /// <summary>
        /// Used only by ExportBalances, which receives a MemoryStream holding the finished PDF or
        /// Excel file.
        /// </summary>
        [Inject] private IJournalExportService _journalExportService { get; set; }

        /// <summary>
        /// Supplies every server-side call here: the active user id, both connection checks, the
        /// cube list, hierarchies, tolerance and special-dimension settings, role lookups, the
        /// balance fetch and journal generation.
        /// </summary>
        [Inject] private ISoltaRoDataService _soltaRoDataService { get; set; }

        /// <summary>
        /// Passed to FileExporter.Save so the exported bytes can be handed to the browser as a
        /// download.
        /// </summary>
        [Inject] private IJSRuntime JsRuntime { get; set; }

        /// <summary>
        /// Holds the LastEliminationsUserSelectionState under SelectionSessionStateKey; every read
        /// and write is wrapped in a try block so a storage failure never reaches the user.
        /// </summary>
        [Inject] private ILocalStorageService _localStorage { get; set; }

        [Inject] private IDialogService _dialogService { get; set; }

        /// <summary>
        /// Shows confirmations, alerts, warnings and errors; ShowConfirm is awaited for the user's
        /// yes or no before a repeated fetch, a generation or an export.
        /// </summary>
        [Inject] private IUserNotifyService _notificationService { get; set; }

        /// <summary>
        /// The local storage key for the remembered selections. Renaming it loses every user's
        /// saved choices.
        /// </summary>
        public const string SelectionSessionStateKey = "LastICElimsUserSelectionState";

        [Parameter]
        public Func<string, Task> GoNavigate { get; set; }

        /// <summary>
        /// Starts false, so the setup notice is rendered until OnParametersSetAsync confirms both
        /// connections; nothing in this component sets it back to false afterwards.
        /// </summary>
        public bool IsSoltaRoConfigurationValid { get; set; }

        /// <summary>
        /// Replaced as a whole list rather than edited, and holds only usable cubes; it feeds the
        /// cube combo and is the only place the reload looks up SelectedCube.
        /// </summary>
        public List<CubeViewModel> IntercompanyCubes { get; set; } = new();

        /// <summary>
        /// Rebuilt by LoadCube from the cube's header and line dimensions; each name becomes a grid
        /// column and is also the key used to read a row's OtherDimensionMemberNames.
        /// </summary>
        public List<string> OtherDimensions { get; set; } = new();

        public Dictionary<string, string> IntercompanyCubeToleranceDescriptions { get; set; } = new();

        /// <summary>
        /// A single instance kept for the component's life; UpdateUserRoles changes it in place,
        /// and its CanSave flag controls both the visibility and the enabling of the generate
        /// button.
        /// </summary>
        public ActiveUserRolesViewModel ActiveUserRoles { get; set; } = new ActiveUserRolesViewModel();

        public string ActiveUserId { get; set; }

        /// <summary>
        /// Backing field for SelectedIntercompanyCubeId; writing it directly would change the id
        /// without starting a cube reload.
        /// </summary>
        private string _selectedIntercompanyCubeId;

        /// <summary>
        /// Finding balances requires a cube, a member in every session dimension, and a hierarchy.
        /// A cube with no session dimensions satisfies the middle condition.
        /// </summary>
        public bool EnableFindTransactionsCommand
        {
            get
            {
                // For example, a chosen cube, two session dimensions with one still blank, and a
                // chosen hierarchy give false, which disables Find Balances and hides the grid.
                return CubeSelectionMade && AllSessionSelectionsMade && HierarchySelectionMade;
            }
        }

        /// <summary>
        /// Generating journals additionally needs at least one loaded row that is valid.
        /// </summary>
        public bool EnableGenerateJournalsCommand
        {
            get
            {
                // Validity is read from IsValid on each loaded row and the checkboxes play no
                // part, so 5 valid rows enable the command even when no row is ticked.
                return EnableFindTransactionsCommand && CanGenerateJournalCount > 0;
            }
        }

        public bool CubeSelectionMade
        {
            get
            {
                // This looks only at the id, so it can be true while the reload is still running,
                // or when the id matches no listed cube and SelectedCube stays null.
                return !string.IsNullOrEmpty(SelectedIntercompanyCubeId);
            }
        }

        public bool AllSessionSelectionsMade
        {
            get
            {
                // A member counts as chosen as soon as its text is non-empty; it is not checked
                // against the dimension's member list here, and GetSessionMembers later drops any
                // value that does not match a member.
                return SessionDimensions.All(s => !string.IsNullOrEmpty(s.SelectedMember));
            }
        }

        public bool HierarchySelectionMade
        {
            get
            {
                // Only non-empty text is required; whether the name is one of
                // IntercompanyHierarchies is not checked.
                return !string.IsNullOrEmpty(SelectedIntercompanyHierarchyName);
            }
        }

        /// <summary>
        /// Reset to an empty list at the start of each cube reload and then pointed at the cube's
        /// own list by LoadCube; its order fixes the order of the combos, of the load hash and of
        /// the members sent to the server.
        /// </summary>
        public List<DimensionViewModel> SessionDimensions { get; set; } = new();

        /// <summary>
        /// Built by LoadCube from the cube's intercompany nodes and offered in the Consolidation
        /// combo; SelectedIntercompanyHierarchyName holds the chosen entry's Name.
        /// </summary>
        public List<IntercompanyHierarchyViewModel> IntercompanyHierarchies { get; set; } = new();

        /// <summary>
        /// Every load or reset assigns a new collection instead of clearing this one, so the grid
        /// receives a new Data reference each time.
        /// </summary>
        public ObservableCollection<IntercompanyBalanceItemViewModel> IntercompanyBalanceItems { get; set; } = new();

        /// <summary>
        /// The raw records behind the rows, kept for ExportBalances; every path that clears the
        /// rows also clears this list and the load hash, so the three stay in step.
        /// </summary>
        public List<IntercoBalanceReconciliationDto> CachedSourceIntercompanyBalances { get; set; } = new();

        public SortOptionsViewModel SelectedSortOption { get; set; } = new();

        /// <summary>
        /// Hash of the selections that produced the rows now shown; empty means no matching load is
        /// on screen, so the next Find Balances runs without asking.
        /// </summary>
        private string _screenOptionsHash = string.Empty;

        /// <summary>
        /// Tail of the chain of queued cube reloads; it starts completed, so the first reload does
        /// not wait.
        /// </summary>
        private Task _cubeReloadTask = Task.CompletedTask;

        /// <summary>
        /// This is false when there are no rows, so an empty grid never shows as fully selected.
        /// The setter applies the value to every row.
        /// </summary>
        public bool IsAllSelected
        {
            get
            {
                return IntercompanyBalanceItems.Count > 0
                        ? IntercompanyBalanceItems.All(x => x.IsSelected)
                        : false;
            }
            set
            {
                // Ticking the header checkbox with 4 rows marks all 4 as selected; with no rows
                // the call changes nothing.
                ToggleAllDescriptorSelections(value);
            }
        }

        /// <summary>
        /// For example, with 3 rows and 1 ticked this is true; with all 3 ticked it is false
        /// because IsAllSelected is true; with none ticked it is false.
        /// </summary>
        public bool IsSomeSelected
        {
            get
            {
                // The value is derived from the rows, so assignments made by the bound control are
                // ignored.
                return !IsAllSelected && IntercompanyBalanceItems.Any(x => x.IsSelected);
            }
            set
            {
            }
        }

        /// <summary>
        /// N2 is the standard .NET format for a number with group separators and two decimals, so
        /// 1234.5 shows as 1,234.50 under an English culture; it is passed to each row view model
        /// and to the tolerance description.
        /// </summary>
        public string NumericFormat { get; } = "N2";

        /// <summary>
        /// Bound two-way to the cube combo, which accepts custom text; a typed id that matches no
        /// listed cube still runs the reload and leaves the screen with no cube loaded.
        /// </summary>
        public string SelectedIntercompanyCubeId
        {
            get
            {
                return _selectedIntercompanyCubeId;
            }
            set
            {
                _selectedIntercompanyCubeId = value;
                // Every assignment triggers a full cube reload, even when the value does not
                // change. This includes the assignment made from OnParametersSetAsync and the one
                // made through the combo box binding.
                OnIntercompanyCubeChanged();
            }
        }

        /// <summary>
        /// Null until a reload finds the id in IntercompanyCubes; LoadCube,
        /// LoadIntercompanyBalances and GenerateJournalsBatch return early while it is null, and
        /// UpdateUserRoles resets the roles.
        /// </summary>
        public CubeViewModel SelectedCube { get; set; }

        /// <summary>
        /// Fetched per cube by LoadCube and cleared at the start of every reload; the tolerance
        /// description is rendered only while it is set.
        /// </summary>
        public IntercoToleranceSettingsDto SelectedCubeToleranceSettings;

        /// <summary>
        /// Set through the hierarchy combo or by the restore in the cube reload, and cleared at the
        /// start of each reload; it is sent by name when fetching, generating and exporting.
        /// </summary>
        public string SelectedIntercompanyHierarchyName { get; set; }

        /// <summary>
        /// Supplies the company, partner company and account dimension names that LoadCube leaves
        /// out of OtherDimensions.
        /// </summary>
        public IntercoSpecialDimensionSettingsDto SpecialDimensionSettings;

        /// <summary>
        /// Read once per parameter set; UpdateSessionStateCube and
        /// UpdateSessionStateAndHierarchyMembers change it in place and then write the whole object
        /// back to local storage.
        /// </summary>
        public LastEliminationsUserSelectionState EliminationsUserSelectionState { get; set; }

        /// <summary>
        /// This is the shape saved to local storage under SelectionSessionStateKey. Session
        /// selections are keyed by dimension name.
        /// </summary>
        public class LastEliminationsUserSelectionState
        {
            /// <summary>
            /// Id of the cube that the saved selections belong to; a cube change replaces it and
            /// empties LastSessionSelections.
            /// </summary>
            public string LastCubeId { get; set; }

            /// <summary>
            /// Name of the last chosen hierarchy, restored only when the saved cube is the one
            /// being reloaded.
            /// </summary>
            public string LastHierarchySelection {  get; set; }


            /// <summary>
            /// Starts empty so a fresh state can be cleared and indexed without a null check;
            /// values can be null when a combo was cleared.
            /// </summary>
            public Dictionary<string, string> LastSessionSelections { get; set; } = new();
        }

        /// <summary>
        /// Lays out the screen: a loader overlay, then either the setup notice or three selection
        /// rows, a toolbar with four buttons and a balance summary, and finally the balances grid
        /// or a prompt. The integer passed first to each builder call is a sequence number that
        /// Blazor uses to match frames between renders, so each one must stay fixed for its place
        /// in the code.
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Outer container for everything on the screen, closed at the very end of this method.
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "Id", "eliminations_summary_container");
            __builder.AddAttribute(2, "class", "eliminations-summary-container");
            __builder.OpenComponent<global::Telerik.Blazor.Components.TelerikLoaderContainer>(3);
            // The loader overlays the whole container while LoadingIsVisible is true.
            __builder.AddComponentParameter(4, "Visible", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(LoadingIsVisible));
            __builder.CloseComponent();

            // Without a valid connection configuration, only the setup notice is shown and no
            // selections are offered.
            if (!IsSoltaRoConfigurationValid) 
            {
                __builder.AddMarkupContent(5, "<div><div style=\"padding: 10px; font-size: larger;font-weight:bolder; display: flex; flex-direction:row; gap: 5px\">Application Configuration is Incomplete</div>\r\n\r\n            <div style=\"padding: 20px; display: flex; flex-direction:row; gap: 5px\">A SoltaRo administrator must complete the SoltaRo application configuration before proceeding using the <div class=\"integrations-link\"><i class=\"fa far fa-cogs\" style=\"color: #06402b\"></i></div> button at the top right of this page.</div></div>");
            }
            else
            {
                // Property list holding one category with the cube row, the session dimension row
                // and the hierarchy row, in that order.
                __builder.OpenComponent<global::ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.PropertyList>(6);
                __builder.AddComponentParameter(7, "AdditionalClass", "eliminations-selection-property-list");
                __builder.AddAttribute(8, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                    __builder2.OpenComponent<global::ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Category>(9);
                    __builder2.AddComponentParameter(10, "Title", "Make Selections to Find Intercompany Balances");
                    // The title slot gets an empty fragment, so only the Title text appears in the
                    // category header.
                    __builder2.AddAttribute(11, "TitleContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    }
                    ));
                    __builder2.AddAttribute(12, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.OpenComponent<global::ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Row>(13);
                        __builder3.AddAttribute(14, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                            __builder4.OpenElement(15, "div");
                            __builder4.AddAttribute(16, "class", "eliminations-header");
                            __builder4.AddMarkupContent(17, "<div class=\"eliminations-title\">Cube:</div>\r\n                            ");
                            __builder4.OpenElement(18, "div");
                            __builder4.AddAttribute(19, "class", "eliminations-item");
                            // While no cube id is set, the picker gets the eliminations-item-na
                            // class as well.
                            var cssClass = string.IsNullOrEmpty(SelectedIntercompanyCubeId) ? "eliminations-item-na" : "";
                            __builder4.OpenElement(20, "div");
                            __builder4.AddAttribute(21, "class", "eliminations-item " + cssClass);
                            // Cube combo: shows each cube's Name, binds its Id, accepts custom
                            // text and is not virtualised. Its ValueChanged writes
                            // SelectedIntercompanyCubeId, so a pick goes through the setter and
                            // queues a reload; unlike the other two combos it has no OnChange, and
                            // the cube id is saved inside the reload instead.
                            __Blazor.ElneNia.SoltaRo.WebApp.UI.Eliminations.IntercompanyEliminationsView.TypeInference.CreateTelerikComboBox_0(__builder4, 22, 23, IntercompanyCubes,
                                24, "Name", 25, "Id", 26, "Select a Cube", 27, true, 28, false, 29, "100%", 30, SelectedIntercompanyCubeId,
                                31, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => SelectedIntercompanyCubeId = __value, SelectedIntercompanyCubeId)),
                                32, () => SelectedIntercompanyCubeId);
                            __builder4.CloseElement();
                            __builder4.CloseElement();

                            // Hidden during a reload, because the settings are cleared before the
                            // cube is looked up again.
                            if (SelectedCubeToleranceSettings != null)
                            {
                                __builder4.AddMarkupContent(33, "<div class=\"eliminations-tolerance-heading\">Tolerance Settings:</div>\r\n                                ");
                                __builder4.OpenElement(34, "div");
                                __builder4.AddAttribute(35, "class", "eliminations-tolerance-description");
                                // The description text is built by EliminationsUtils from the
                                // settings, with NumericFormat for its numbers.
                                __builder4.AddContent(36, EliminationsUtils.GetToleranceDescription(SelectedCubeToleranceSettings, NumericFormat));
                                __builder4.CloseElement();
                            }

                            __builder4.CloseElement();
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(37, "\r\n\r\n                    ");
                        __builder3.OpenComponent<global::ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Row>(38);
                        __builder3.AddAttribute(39, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                            // One labelled combo per session dimension, in list order; a cube with
                            // no session dimensions renders an empty row.
                            foreach (var sessionDimension in SessionDimensions)
                            {
                                __builder4.OpenElement(40, "div");
                                __builder4.AddAttribute(41, "class", "eliminations-header");
                                __builder4.OpenElement(42, "div");
                                __builder4.AddAttribute(43, "class", "eliminations-title");
                                __builder4.AddContent(44, sessionDimension.Name);
                                __builder4.AddContent(45, ":");
                                __builder4.CloseElement();
                                // The warning class marks each dimension that has no member chosen
                                // yet.
                                var cssClass = string.IsNullOrEmpty(sessionDimension.SelectedMember) ? "eliminations-item-na" : "";
                                __builder4.OpenElement(46, "div");
                                __builder4.AddAttribute(47, "class", "eliminations-item " + cssClass);
                                // Session combo: shows DisplayName, binds Name into the
                                // dimension's SelectedMember, is virtualised and rejects custom
                                // text. The foreach variable is a fresh one on each pass, so each
                                // ValueChanged lambda writes to its own dimension. OnChange then
                                // saves the whole selection set, not just this dimension.
                                __Blazor.ElneNia.SoltaRo.WebApp.UI.Eliminations.IntercompanyEliminationsView.TypeInference.CreateTelerikComboBox_1(__builder4, 48, 49, sessionDimension.Members,
                                    50, "DisplayName", 51, "Name", 52, true, 53, false, 54, "Select a " + sessionDimension.Name, 55, "100%",
                                    56, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<object>(this, async () => {
                                        await SessionElementAndHierarchyOnChangeHandler();
                                    }),
                                    57, sessionDimension.SelectedMember,
                                    58, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => sessionDimension.SelectedMember = __value, sessionDimension.SelectedMember)),
                                    59, () => sessionDimension.SelectedMember);
                                __builder4.CloseElement();
                                __builder4.CloseElement();
                            }
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(60, "\r\n                    ");
                        __builder3.OpenComponent<global::ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Row>(61);
                        __builder3.AddAttribute(62, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                            // The hierarchy picker appears only once a cube has been loaded.
                            if (SelectedCube is not null)
                            {
                                __builder4.OpenElement(63, "div");
                                __builder4.AddAttribute(64, "class", "eliminations-header");
                                __builder4.AddMarkupContent(65, "<div class=\"eliminations-title\">Consolidation:</div>");
                                var cssClass = string.IsNullOrWhiteSpace(SelectedIntercompanyHierarchyName) ? "eliminations-item-na" : "";
                                __builder4.OpenElement(66, "div");
                                __builder4.AddAttribute(67, "class", "eliminations-item " + cssClass);
                                // Hierarchy combo: shows DisplayName, binds Name, accepts custom
                                // text and shares the session combos' OnChange handler, so a
                                // hierarchy change also saves the session selections and can
                                // discard loaded rows.
                                __Blazor.ElneNia.SoltaRo.WebApp.UI.Eliminations.IntercompanyEliminationsView.TypeInference.CreateTelerikComboBox_2(__builder4, 68, 69, IntercompanyHierarchies,
                                    70, "DisplayName", 71, "Name", 72, "Select a Hierarchy", 73, true, 74, false, 75, "100%",
                                    76, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<object>(this, async () => {
                                        await SessionElementAndHierarchyOnChangeHandler();
                                    }),
                                    77, SelectedIntercompanyHierarchyName,
                                    78, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => SelectedIntercompanyHierarchyName = __value, SelectedIntercompanyHierarchyName)),
                                    79, () => SelectedIntercompanyHierarchyName);
                                __builder4.CloseElement();
                                __builder4.CloseElement();
                            }
                        }
                        ));
                        __builder3.CloseComponent();
                    }
                    ));
                    __builder2.CloseComponent();
                }
                ));
                __builder.CloseComponent();
                // Toolbar with Find Balances, Generate Journals, the two export buttons and a
                // summary text.
                __builder.OpenComponent<global::Telerik.Blazor.Components.TelerikToolBar>(80);
                __builder.AddComponentParameter(81, "Class", "toolbar");
                __builder.AddAttribute(82, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                    __builder2.OpenComponent<global::Telerik.Blazor.Components.ToolBarButton>(83);
                    __builder2.AddComponentParameter(84, "Title", "Find Balances");
                    // The toolbar buttons appear as soon as a cube id is chosen. Whether they are
                    // enabled depends on the selection and row checks.
                    __builder2.AddComponentParameter(85, "Visible", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(!string.IsNullOrEmpty(SelectedIntercompanyCubeId)));
                    __builder2.AddComponentParameter(86, "Enabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(EnableFindTransactionsCommand));
                    // Clicking runs LoadIntercompanyBalances, which asks first when the same
                    // selections are already loaded.
                    __builder2.AddComponentParameter(87, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, LoadIntercompanyBalances)));
                    __builder2.AddAttribute(88, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddMarkupContent(89, "<i class=\"fa far fa-check\"></i> Find Balances");
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(90, "\r\n            ");
                    __builder2.OpenComponent<global::Telerik.Blazor.Components.ToolBarButton>(91);
                    // The tooltip text comes from GenerateJournalsTitle, so it changes as rows
                    // load.
                    __builder2.AddComponentParameter(92, "Title", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(GenerateJournalsTitle));
                    // Generating journals also requires the save role for the selected cube.
                    __builder2.AddComponentParameter(93, "Visible", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(!string.IsNullOrEmpty(SelectedIntercompanyCubeId) && ActiveUserRoles.CanSave));
                    __builder2.AddComponentParameter(94, "Enabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(EnableGenerateJournalsCommand && ActiveUserRoles.CanSave));
                    // Runs GenerateJournalsBatch, which asks for confirmation before calling the
                    // server.
                    __builder2.AddComponentParameter(95, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, GenerateJournalsBatch)));
                    __builder2.AddAttribute(96, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddMarkupContent(97, "<i class=\"fa far fa-badge-check\"></i> Generate Journals");
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(98, "\r\n            ");
                    __builder2.OpenComponent<global::Telerik.Blazor.Components.ToolBarButton>(99);
                    __builder2.AddComponentParameter(100, "Title", "Export to PDF");
                    __builder2.AddComponentParameter(101, "Visible", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(!string.IsNullOrEmpty(SelectedIntercompanyCubeId)));
                    // Export is enabled only when at least one valid row exists, yet it writes
                    // every cached balance, exceptions included.
                    __builder2.AddComponentParameter(102, "Enabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(EnableGenerateJournalsCommand));
                    __builder2.AddComponentParameter(103, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () => {
                        // Both export buttons call ExportBalances and differ only in the format
                        // they pass.
                        await ExportBalances(JournalExportFormat.Pdf);
                    })));
                    __builder2.AddAttribute(104, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddMarkupContent(105, "<i class=\"fa far fa-file-pdf\"></i> Export Balances");
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(106, "\r\n            ");
                    __builder2.OpenComponent<global::Telerik.Blazor.Components.ToolBarButton>(107);
                    __builder2.AddComponentParameter(108, "Title", "Export to Excel");
                    __builder2.AddComponentParameter(109, "Visible", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(!string.IsNullOrEmpty(SelectedIntercompanyCubeId)));
                    // Same enabling rule as the PDF export button.
                    __builder2.AddComponentParameter(110, "Enabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(EnableGenerateJournalsCommand));
                    __builder2.AddComponentParameter(111, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () => {
                        await ExportBalances(JournalExportFormat.Excel);
                    })));
                    __builder2.AddAttribute(112, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddMarkupContent(113, "<i class=\"fa far fa-file-excel\"></i> Export Balances");
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(114, "\r\n            ");
                    // Template item holding the balance summary; its div is always rendered and
                    // stays empty until balances load.
                    __builder2.OpenComponent<global::Telerik.Blazor.Components.ToolBarTemplateItem>(115);
                    __builder2.AddAttribute(116, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.OpenElement(117, "div");
                        // The summary is shown only after at least one balance has been loaded.
                        if (TotalICBalanceCount > 0)
                        {
                            // For example, 12 loaded rows with 9 valid give "Found 12 Intercompany
                            // Balances. Of those, 3 are exceptions".
                            __builder3.AddContent(118, $"Found {TotalICBalanceCount} Intercompany Balances. Of those, {ExceptionCount} are exceptions");
                        }
                        __builder3.CloseElement();
                    }
                    ));
                    __builder2.CloseComponent();
                }
                ));
                __builder.CloseComponent();
                // Body container that holds either the grid or the prompt.
                __builder.OpenElement(119, "div");
                __builder.AddAttribute(120, "class", "balances-body");

                // The grid appears only once all find selections are made. Until then a prompt is
                // shown in its place.
                if (EnableFindTransactionsCommand)
                {
                    // Balances grid: pageable with 100 rows per page, sortable, with reorderable
                    // columns and a filter menu of checkbox lists. OnStateInit sets the first
                    // sort, and OnStateChanged receives later state changes.
                    __Blazor.ElneNia.SoltaRo.WebApp.UI.Eliminations.IntercompanyEliminationsView.TypeInference.CreateTelerikTreeList_3(__builder, 121, 122, true, 123, true, 124, true, 125, 100, 126, TreeListFilterMode.FilterMenu, 127, FilterMenuType.CheckBoxList, 128, IntercompanyBalanceItems,
                        129, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<TreeListStateEventArgs<IntercompanyBalanceItemViewModel>>(this, OnStateInitHandler),
                        130, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<TreeListStateEventArgs<IntercompanyBalanceItemViewModel>>(this, OnStateChangedHandler),
                        131, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                    // Validity column: bound to IsValid so the grid can sort and filter on it,
                    // while the template draws only an icon.
                    __builder2.OpenComponent<global::Telerik.Blazor.Components.TreeListColumn>(132);
                    __builder2.AddComponentParameter(133, "Title", "");
                    __builder2.AddComponentParameter(134, "Field", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("IsValid"));
                    __builder2.AddComponentParameter(135, "Width", "70px");
                    __builder2.AddComponentParameter(136, "Visible", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<System.Boolean>>(true));
                    __builder2.AddComponentParameter(137, "Filterable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
                    __builder2.AddComponentParameter(138, "Sortable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
                    __builder2.AddAttribute(139, "Template", (global::Microsoft.AspNetCore.Components.RenderFragment<object>)((context) => (__builder3) => {
                        __builder3.OpenElement(140, "div");
                        __builder3.OpenElement(141, "i");
                        // The class ends in "true" or "false" from IsValid, so the stylesheet can
                        // colour valid rows and exceptions differently.
                        __builder3.AddAttribute(142, "class", "ic-balances-valid-icon-" + ((context as IntercompanyBalanceItemViewModel)?.IsValid.ToString().ToLowerInvariant()) + " " + ((context as IntercompanyBalanceItemViewModel)?.IsValidIcon));
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                    }
                    ));
                    __builder2.CloseComponent();

                    // Extra columns come from OtherDimensions; they can be filtered but not
                    // sorted, and their cells are read from each row's OtherDimensionMemberNames.
                    foreach (var otherDimension in OtherDimensions)
                    {
                        __builder2.OpenComponent<global::Telerik.Blazor.Components.TreeListColumn>(143);
                        __builder2.AddComponentParameter(144, "Field", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(otherDimension));
                        __builder2.AddComponentParameter(145, "Title", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(otherDimension));
                        __builder2.AddComponentParameter(146, "Filterable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
                        __builder2.AddComponentParameter(147, "Sortable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(false));
                        __builder2.AddAttribute(148, "Template", (global::Microsoft.AspNetCore.Components.RenderFragment<object>)((context) => (__builder3) => {
                            __builder3.OpenElement(149, "div");
                            // Every name in OtherDimensions must be a key in each row's
                            // OtherDimensionMemberNames, otherwise the dictionary lookup throws
                            // while rendering.
                            __builder3.AddContent(150, (context as IntercompanyBalanceItemViewModel).OtherDimensionMemberNames[otherDimension]);
                            __builder3.CloseElement();
                        }
                        ));
                        __builder2.CloseComponent();
                    }

                    // Fixed columns for company and intercompany account, both sortable and
                    // filterable.
                    __builder2.OpenComponent<global::Telerik.Blazor.Components.TreeListColumn>(151);
                    __builder2.AddComponentParameter(152, "Title", "Company");
                    __builder2.AddComponentParameter(153, "Field", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("Company"));
                    __builder2.AddComponentParameter(154, "Filterable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
                    __builder2.AddComponentParameter(155, "Sortable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(156, "\r\n\r\n                        ");
                    __builder2.OpenComponent<global::Telerik.Blazor.Components.TreeListColumn>(157);
                    __builder2.AddComponentParameter(158, "Title", "Account");
                    __builder2.AddComponentParameter(159, "Field", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("IntercompanyAccount"));
                    __builder2.AddComponentParameter(160, "Filterable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
                    __builder2.AddComponentParameter(161, "Sortable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(162, "\r\n\r\n                        ");
                    // Amount cells show FormattedAmount, text built with NumericFormat, and the
                    // column can be neither sorted nor filtered.
                    __builder2.OpenComponent<global::Telerik.Blazor.Components.TreeListColumn>(163);
                    __builder2.AddComponentParameter(164, "Title", "Amount");
                    __builder2.AddComponentParameter(165, "Field", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("Amount"));
                    __builder2.AddComponentParameter(166, "Sortable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(false));
                    __builder2.AddComponentParameter(167, "Filterable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(false));
                    __builder2.AddAttribute(168, "Template", (global::Microsoft.AspNetCore.Components.RenderFragment<object>)((context) => (__builder3) => {
                        __builder3.OpenElement(169, "div");
                        __builder3.AddAttribute(170, "class", "ic-balances-amount");
                        __builder3.AddContent(171, (context as IntercompanyBalanceItemViewModel).FormattedAmount);
                        __builder3.CloseElement();
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(172, "\r\n                        ");
                    // Partner company and corresponding account columns, both sortable and
                    // filterable.
                    __builder2.OpenComponent<global::Telerik.Blazor.Components.TreeListColumn>(173);
                    __builder2.AddComponentParameter(174, "Title", "Partner Company");
                    __builder2.AddComponentParameter(175, "Field", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("PartnerCompany"));
                    __builder2.AddComponentParameter(176, "Filterable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
                    __builder2.AddComponentParameter(177, "Sortable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(178, "\r\n                        ");
                    __builder2.OpenComponent<global::Telerik.Blazor.Components.TreeListColumn>(179);
                    __builder2.AddComponentParameter(180, "Title", "Corr. Account");
                    __builder2.AddComponentParameter(181, "Field", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("CorrespondingAccount"));
                    __builder2.AddComponentParameter(182, "Filterable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
                    __builder2.AddComponentParameter(183, "Sortable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(184, "\r\n                        ");
                    // The corresponding amount is shown as preformatted text and, like Amount,
                    // cannot be sorted or filtered.
                    __builder2.OpenComponent<global::Telerik.Blazor.Components.TreeListColumn>(185);
                    __builder2.AddComponentParameter(186, "Title", "Corr. Amount");
                    __builder2.AddComponentParameter(187, "Field", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("CorrespondingAmount"));
                    __builder2.AddComponentParameter(188, "Filterable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(false));
                    __builder2.AddComponentParameter(189, "Sortable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(false));
                    __builder2.AddAttribute(190, "Template", (global::Microsoft.AspNetCore.Components.RenderFragment<object>)((context) => (__builder3) => {
                        __builder3.OpenElement(191, "div");
                        __builder3.AddAttribute(192, "class", "ic-balances-amount");
                        __builder3.AddContent(193, (context as IntercompanyBalanceItemViewModel).FormattedCorrespondingAmount);
                        __builder3.CloseElement();
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(194, "\r\n                        ");
                    // Elimination company comes next, then offset account and offset amount; the
                    // offset account column is not sortable.
                    __builder2.OpenComponent<global::Telerik.Blazor.Components.TreeListColumn>(195);
                    __builder2.AddComponentParameter(196, "Title", "Elimination Company");
                    __builder2.AddComponentParameter(197, "Field", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("EliminationCompany"));
                    __builder2.AddComponentParameter(198, "Filterable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
                    __builder2.AddComponentParameter(199, "Sortable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(200, "\r\n                        ");
                    __builder2.OpenComponent<global::Telerik.Blazor.Components.TreeListColumn>(201);
                    __builder2.AddComponentParameter(202, "Title", "Offset Account");
                    __builder2.AddComponentParameter(203, "Field", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("OffsetAccount"));
                    __builder2.AddComponentParameter(204, "Sortable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(false));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(205, "\r\n                        ");
                    __builder2.OpenComponent<global::Telerik.Blazor.Components.TreeListColumn>(206);
                    __builder2.AddComponentParameter(207, "Title", "Offset Amount");
                    __builder2.AddComponentParameter(208, "Field", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("OffsetAmount"));
                    __builder2.AddComponentParameter(209, "Filterable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(false));
                    __builder2.AddComponentParameter(210, "Sortable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(false));
                    __builder2.AddAttribute(211, "Template", (global::Microsoft.AspNetCore.Components.RenderFragment<object>)((context) => (__builder3) => {
                        __builder3.OpenElement(212, "div");
                        __builder3.AddAttribute(213, "class", "ic-balances-amount");
                        __builder3.AddContent(214, (context as IntercompanyBalanceItemViewModel).FormattedOffsetAmount);
                        __builder3.CloseElement();
                    }
                    ));
                    __builder2.CloseComponent();
                }
                ));
                }
                else
                {
                    // Shown in place of the grid while any find selection is still missing.
                    __builder.AddMarkupContent(215, "<div><div style=\"padding: 10px; font-size: medium;font-weight:normal; display: flex; flex-direction:row; gap: 5px\">Please make selections above to search for intercompany balances.</div></div>");
                }

                __builder.CloseElement();
            }

            __builder.CloseElement();
        }

        /// <summary>
        /// A single flag read by the loader overlay; each long operation sets it before starting
        /// and clears it in its finally block.
        /// </summary>
        public bool LoadingIsVisible { get; set; }

        /// <summary>
        /// Runs on every parameter set, not only the first, so the cube list and saved selections
        /// are rebuilt and a cube reload is queued each time.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            await Console.Out.WriteLineAsync("IntercompanyEliminationsView OnParametersSetAsync");
            // The active user id is refreshed on each call, before the configuration check.
            ActiveUserId = _soltaRoDataService.GetActiveUserId();

            // Stays empty unless the saved cube is found among the usable cubes.
            var selectedJournalCubeId = string.Empty;

            LoadingIsVisible = true;

            try
            {
                // The connection check is repeated only while the configuration is invalid. Once
                // it passes, later parameter sets skip it.
                if (!IsSoltaRoConfigurationValid)
                {
                    // Both the PA and the SQL connection checks must pass; the && skips the SQL
                    // check when the PA check fails.
                    IsSoltaRoConfigurationValid = _soltaRoDataService.IsPAConnectionValid() && _soltaRoDataService.IsSqlConnectionValid();
                }

                if (!IsSoltaRoConfigurationValid)
                {
                    // Returning here still runs the finally block, which hides the loader, but
                    // skips the cube assignment and base.OnParametersSetAsync.
                    return;
                }

                // Building the cube list runs off the renderer's thread.
                await Task.Run(() =>
                {
                    // The argument false is passed through to the service; the result is a
                    // dictionary, so the list is sized to the full cube count as an upper bound.
                    var cubes = _soltaRoDataService.GetSoltaRoCubes(false);
                    var cubeViewModelList = new List<CubeViewModel>(cubes.Count);
                    foreach (var cube in cubes.Values)
                    {
                        // A cube is offered only if it is enabled, readable by the user and
                        // enabled for intercompany eliminations.
                        if (cube.IsEnabled && cube.UserCanRead && cube.IsICElimsEnabled)
                        {
                            cubeViewModelList.Add(new CubeViewModel(cube, _soltaRoDataService));
                        }
                    }
                    // The filtered list is assigned once at the end, so a render never sees it
                    // half built.
                    IntercompanyCubes = cubeViewModelList;
                });

                // Loaded before the cube assignment, because the reload started by that assignment
                // reads it to decide whether to restore saved selections.
                EliminationsUserSelectionState = await GetLastSessionSelectionState();
                if (EliminationsUserSelectionState?.LastCubeId is not null)
                {
                    // The remembered cube is reused only if it is still in the filtered list.
                    // Otherwise the empty id is assigned, which still runs the cube-change handler
                    // and leaves all cube state cleared.
                    var activeCubes = IntercompanyCubes.Any(cube => cube.Id == EliminationsUserSelectionState?.LastCubeId);
                    if (activeCubes)
                        selectedJournalCubeId = EliminationsUserSelectionState.LastCubeId;
                }
            }
            finally
            {
                LoadingIsVisible = false;
            }

            // The assignment is made only when the configuration is valid, so an invalid setup
            // never starts a cube load.
            if (IsSoltaRoConfigurationValid)
            {
                SelectedIntercompanyCubeId = selectedJournalCubeId;
            }

            await base.OnParametersSetAsync();
        }

        /// <summary>
        /// Handles every cube id assignment by queueing a reload on the renderer's dispatcher. For
        /// example, two quick picks queue reload A and reload B; B awaits A before starting, and
        /// each reload looks up whatever SelectedIntercompanyCubeId holds when it reaches the
        /// lookup.
        /// </summary>
        private void OnIntercompanyCubeChanged()
        {
            // Shown at once, before the queued work gets its turn.
            LoadingIsVisible = true;
            
            // The reload runs on the renderer's context and is not awaited. Each reload waits for
            // the previous one to finish, and the setter returns before the cube is loaded.
            var previousReload = _cubeReloadTask;
            _cubeReloadTask = InvokeAsync(async () =>
            {
                try
                {
                    // Each reload catches its own errors, so awaiting the previous one normally
                    // completes without throwing.
                    await previousReload;
                    // Set again because the previous reload's finally block cleared it.
                    LoadingIsVisible = true;
                    await InvokeAsync(StateHasChanged);
                    
                    // All cube-dependent state is cleared before the lookup. If the id no longer
                    // matches a listed cube, the screen is left empty rather than showing data
                    // from the previous cube.
                    SelectedCube = null;
                    SelectedCubeToleranceSettings = null;
                    SpecialDimensionSettings = null;
                    SessionDimensions = new List<DimensionViewModel>();
                    OtherDimensions = new List<string>();
                    IntercompanyHierarchies = new List<IntercompanyHierarchyViewModel>();
                    SelectedIntercompanyHierarchyName = null;
                    IntercompanyBalanceItems = new ObservableCollection<IntercompanyBalanceItemViewModel>();
                    CachedSourceIntercompanyBalances = new List<IntercoBalanceReconciliationDto>();
                    _screenOptionsHash = string.Empty;

                    // Looked up by exact id in the usable cube list only.
                    SelectedCube = IntercompanyCubes.FirstOrDefault(x => x.Id == SelectedIntercompanyCubeId);

                    if (SelectedCube is not null)
                    {
                        // LoadCube fills dimensions, hierarchies and settings first and the roles
                        // come after; an exception from either lands in the catch below.
                        await LoadCube();
                        await UpdateUserRoles();

                        // Saved selections are restored only when the remembered cube is the one
                        // now being loaded. For any other cube the user starts from blank
                        // selections.
                        if (this.EliminationsUserSelectionState?.LastCubeId is not null)
                        {
                            if (this.EliminationsUserSelectionState?.LastCubeId == SelectedIntercompanyCubeId)
                            {
                                foreach (var sessionDimension in SessionDimensions)
                                {
                                    // A saved member is applied only if it still exists in the
                                    // dimension's member list. A stale saved value leaves the
                                    // dimension unselected.
                                    if (EliminationsUserSelectionState?.LastSessionSelections?.TryGetValue(sessionDimension.Name, out var selection) == true)
                                    {
                                        if (sessionDimension.Members.Any(x => x.Name == selection))
                                        {
                                            sessionDimension.SelectedMember = selection;
                                        }
                                    } else
                                    {
                                        // Auto-selecting the only member happens only when nothing
                                        // was saved for this dimension. A saved but stale value
                                        // does not fall through to this branch.
                                        if (sessionDimension.Members.Count == 1)
                                        {
                                            // For example, a dimension whose member list holds
                                            // only M gets M selected without the user choosing it.
                                            sessionDimension.SelectedMember = sessionDimension.Members.First().Name;
                                        }
                                    }
                                }

                                foreach (var hier in IntercompanyHierarchies)
                                {
                                    // The last matching hierarchy wins. When there is exactly one
                                    // hierarchy, it is chosen regardless of what was saved.
                                    if (hier.Name == this.EliminationsUserSelectionState?.LastHierarchySelection || IntercompanyHierarchies.Count == 1)
                                    {
                                        SelectedIntercompanyHierarchyName = hier.Name;
                                    }
                                }
                            }
                        }

                        // This must run after the restore above, because a change of cube clears
                        // the saved session selections that the restore reads.
                        await UpdateSessionStateCube(SelectedCube.Id);

                        // Assigning false goes through the setter and clears IsSelected on every
                        // balance row.
                        IsAllSelected = false;

                    }
                }
                catch (Exception ex)
                {
                    // The lists and the hierarchy name were already cleared at the start, so only
                    // the cube and its settings need resetting here.
                    SelectedCube = null;
                    SelectedCubeToleranceSettings = null;
                    SpecialDimensionSettings = null;
                    // An error leaves no cube selected, so the screen shows only the cube picker
                    // and its toolbar.
                    LoadingIsVisible = false;
                    // The error is shown through the dispatcher after the cube state has been
                    // reset.
                    await InvokeAsync(() => _notificationService.ShowError(ex));
                }
                finally
                {
                    // Runs after success or failure, hiding the loader and redrawing with whatever
                    // state the reload left.
                    LoadingIsVisible = false;
                    await InvokeAsync(StateHasChanged);
                }
            });
        }

        /// <summary>
        /// Shared OnChange target of the session and hierarchy combos; it passes the whole
        /// SessionDimensions list, so any one change saves every dimension's current member.
        /// </summary>
        private async Task SessionElementAndHierarchyOnChangeHandler()
        {
            // Update session state asynchronously
            await UpdateSessionStateAndHierarchyMembers(SessionDimensions, SelectedIntercompanyHierarchyName);
            await InvokeAsync(StateHasChanged);
        }


        /// <summary>
        /// Called once after post-initialization
        /// </summary>
        /// <param name="args"></param>
        public void OnStateInitHandler(TreeListStateEventArgs<IntercompanyBalanceItemViewModel> args)
        {

            // On first display, the grid sorts by intercompany account in descending order.
            var treeListState = new TreeListState<IntercompanyBalanceItemViewModel>()
            {
                SortDescriptors = new List<SortDescriptor>() {
                    new SortDescriptor() { Member = nameof(IntercompanyBalanceItemViewModel.IntercompanyAccount), SortDirection = ListSortDirection.Descending }
                }
            };

            // The initial state carries only this sort, so no filters or column changes apply at
            // first display.
            args.TreeListState = treeListState;
        }

        /// <summary>
        /// Called when sorting / filtering / visible columns changes - recorded in the state
        /// </summary>
        /// <param name="args"></param>
        public void OnStateChangedHandler(TreeListStateEventArgs<IntercompanyBalanceItemViewModel> args)
        {
            LoadingIsVisible = true;
            
            _ = Task.Run(async () =>
            {
                try
                {
                    switch (args.PropertyName)
                    {
                        case nameof(args.TreeListState.SortDescriptors):
                            break;
                    }
                }
                catch (Exception ex)
                {
                    await InvokeAsync(() => _notificationService.ShowError(ex));
                }
                finally
                {
                    LoadingIsVisible = false;
                    await InvokeAsync(StateHasChanged);
                }
            });
        }

        /// <summary>
        /// Called from the cube reload after SelectedCube is set; its fetches run one after
        /// another, keyed by cube name, and any exception reaches the reload's catch. For example,
        /// with special names Entity, Partner and Account, header dimensions Entity, Partner and
        /// Scenario, and line dimensions Account and Product, OtherDimensions ends up as Scenario,
        /// then Product.
        /// </summary>
        private async Task LoadCube()
        {
            if (SelectedCube is null)
                return;

            // The list is shared with the cube view model, so selections made on screen are stored
            // on that model.
            SessionDimensions = SelectedCube.SessionDimensions;

            // Each intercompany node of the cube becomes one hierarchy choice.
            var intercompanyNodes = await _soltaRoDataService.GetIntercoNodes(SelectedCube.Name);
            IntercompanyHierarchies = intercompanyNodes.Select(node => new IntercompanyHierarchyViewModel(node)).ToList();

            SelectedCubeToleranceSettings = await _soltaRoDataService.GetIntercompanyToleranceSettings(SelectedCube.Name);
            SpecialDimensionSettings = await _soltaRoDataService.GetIntercompanySpecialDimensionSettings(SelectedCube.Name);

            OtherDimensions = new List<string>();
            // Company, partner company and account already have fixed grid columns, so they are
            // excluded here. The remaining header dimensions are listed first, then the line
            // dimensions. A name that appears in both lists is added twice.
            var intercoSpecialDimensionNames = new List<string>(3)
            {
                    SpecialDimensionSettings.CompanyDimensionName,
                    SpecialDimensionSettings.PartnerCompanyDimensionName,
                    SpecialDimensionSettings.AccountDimensionName
            };
            foreach (var headerDimension in SelectedCube.HeaderDimensions)
            {
                if (!intercoSpecialDimensionNames.Contains(headerDimension.Name))
                    OtherDimensions.Add(headerDimension.Name);
            }
            foreach (var lineDimension in SelectedCube.LineDimensions)
            {
                if (!intercoSpecialDimensionNames.Contains(lineDimension.Name))
                    OtherDimensions.Add(lineDimension.Name);
            }
        }

        /// <summary>
        /// Sets IsSelected on every loaded row; with no rows nothing changes.
        /// </summary>
        private void ToggleAllDescriptorSelections(bool toggle)
        {
            foreach (var intercompanyBalanceItem in IntercompanyBalanceItems)
            {
                intercompanyBalanceItem.IsSelected = toggle;
            }
        }

        /// <summary>
        /// With no descriptor, the column name becomes null and the sort direction falls back to
        /// descending.
        /// </summary>
        private void UpdateSortFromSortDescriptor(SortDescriptor sortDescriptor)
        {
            SelectedSortOption.ColumnName = (sortDescriptor?.Member);
            SelectedSortOption.Ascending = sortDescriptor != null ? sortDescriptor.SortDirection == ListSortDirection.Ascending : false;
        }

        /// <summary>
        /// Fetches balances for the current cube, hierarchy and session members. It hashes the
        /// selections, asks before repeating an identical load, fetches, and replaces both the
        /// cached records and the rows; on error all three are reset.
        /// </summary>
        private async Task LoadIntercompanyBalances()
        {
            if (SelectedCube is null)
                return;
            try
            {
                // The load key is a hash of the cube name, the selected session members in
                // SessionDimensions order, and the hierarchy name. Dimension names are not part of
                // it, so only their position tells the members apart. Any change to one of these
                // values gives a new key and skips the reload prompt below.
                var screenOptionsHash = HashUtils.Hash(JsonConvert.SerializeObject(new
                {
                    SelectedCube.Name,
                    Selections = SessionDimensions?.Select(d => d.SelectedMember).ToList(),
                    HierarchyName = SelectedIntercompanyHierarchyName

                }));
                // An identical key means this exact set of selections is already on screen, so the
                // user is asked before the balances are fetched again.
                if (screenOptionsHash == _screenOptionsHash)
                {
                    // Declining leaves the rows and the stored hash untouched.
                    var reload = await _notificationService.ShowConfirm("Load Intercompany Balances", "You've already loaded intercompany balances for these selections. Are you sure you want to retrieve them again?");
                    if (!reload)
                        return;
                }

                LoadingIsVisible = true;
                // Called directly because the button callback already runs on the renderer's
                // dispatcher.
                StateHasChanged();
                // A one-millisecond delay yields to the renderer, so the loader is drawn before
                // the long-running fetch starts.
                await Task.Delay(1);
                // The key is recorded before the fetch. If the fetch fails, the catch block resets
                // it to empty, so the next attempt is treated as a fresh load and does not prompt.
                _screenOptionsHash = screenOptionsHash;
                // Only members that match a listed member are sent, as GetSessionMembers filters
                // them.
                var intercompanyBalances = await _soltaRoDataService.GetIntercompanyTransactions(SelectedCube.Name, SelectedIntercompanyHierarchyName, GetSessionMembers());
                // The raw list is kept for export, while the grid gets view models built from the
                // same records with NumericFormat.
                CachedSourceIntercompanyBalances = intercompanyBalances;
                IntercompanyBalanceItems = new ObservableCollection<IntercompanyBalanceItemViewModel>(
                        intercompanyBalances
                        .Select(x => new IntercompanyBalanceItemViewModel(x, NumericFormat))
                        .ToList()
                    );

            }
            catch (Exception ex)
            {
                // Rows and cache are emptied along with the hash, so a failed fetch leaves nothing
                // stale on screen.
                IntercompanyBalanceItems = new ObservableCollection<IntercompanyBalanceItemViewModel>();
                CachedSourceIntercompanyBalances = new List<IntercoBalanceReconciliationDto>();
                _screenOptionsHash = string.Empty;
                await InvokeAsync(() => _notificationService.ShowError(ex));
            }
            finally
            {
                // Hides the loader and redraws whether the fetch succeeded or failed.
                LoadingIsVisible = false;
                await InvokeAsync(StateHasChanged);
            }

            // This check runs after the finally block, including after a failed fetch. The list is
            // empty at that point, so the no-balances alert also follows an error message.
            if (IntercompanyBalanceItems.Count == 0)
            {
                // The loader flag is already false from the finally block; the alert is awaited
                // before the method ends.
                LoadingIsVisible = false;
                await _notificationService.ShowAlert("Find Balances", "No intercompany balances were found for these selections.");

            }
        }

        /// <summary>
        /// Turns the session selections into the elements the server expects. For example, Scenario
        /// set to Actual and Version left blank give one element, for Scenario only. Matching uses
        /// string.Equals, so it is ordinal and case-sensitive.
        /// </summary>
        private List<SessionElement> GetSessionMembers()
        {
            var sessionMembers = new List<SessionElement>(SessionDimensions.Count);
            foreach (var sessionDimension in SessionDimensions)
            {
                // A dimension with no matching member is left out, so the returned list can be
                // shorter than SessionDimensions. The hierarchy name is set to the dimension name.
                var member = sessionDimension.Members.FirstOrDefault(member => member.Name.Equals(sessionDimension.SelectedMember));
                if (member is not null)
                    sessionMembers.Add(new SessionElement()
                    {
                        DimensionName = sessionDimension.Name,
                        HierarchyName = sessionDimension.Name,
                        ElementName = member.Name
                    });
            }

            return sessionMembers;
        }

        /// <summary>
        /// Asks once, then has the server generate every valid entry for the current selections in
        /// a single batch call. Partial failures raise a warning, thrown errors are shown through
        /// the catch, and the loader is hidden in every case.
        /// </summary>
        private async Task GenerateJournalsBatch()
        {
            if (SelectedCube is null)
                return;

            try
            {
                // The count in the prompt is CanGenerateJournalCount, the number of valid rows now
                // loaded.
                var confirmed = await _notificationService.ShowConfirm("Generate Journal Entries", $"Are you sure you want to generate all {CanGenerateJournalCount} valid entries?");
                if (confirmed)
                {

                    LoadingIsVisible = true;
                    StateHasChanged();
                    await Task.Delay(1);
                    // Journals are generated on the server from the cube, the hierarchy and the
                    // session members. The row checkboxes on screen do not limit what is
                    // generated.
                    var intercoGenerationResults = await _soltaRoDataService.GenerateIntercompanyJournalsBatch(SelectedCube.Name, SelectedIntercompanyHierarchyName, GetSessionMembers());

                    // A failure on individual entries produces a warning, and the completion alert
                    // below is still shown.
                    if (intercoGenerationResults.Any(result => !result.CreateResult))
                    {
                        await InvokeAsync(() => _notificationService.ShowWarning("One or more entries could not be generated."));
                    }

                    // Clears every row's checkbox after generation; the rows themselves stay
                    // loaded.
                    IsAllSelected = false;
                    LoadingIsVisible = false;
                    StateHasChanged();
                    // The count shown is taken from the rows currently loaded. These rows are not
                    // refetched after generation.
                    await InvokeAsync(() => _notificationService.ShowAlert("Generate Journal Entries", $"Finished generating {CanGenerateJournalCount} journal entries."));
                }
            }
            catch (Exception ex)
            {
                await InvokeAsync(() => _notificationService.ShowError(ex));
            }
            finally
            {
                LoadingIsVisible = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Refreshes ActiveUserRoles for the current cube; it runs after LoadCube in each reload.
        /// </summary>
        private async Task UpdateUserRoles()
        {
            if (SelectedCube is null)
            {
                // A missing cube or missing roles resets the user's roles, which hides the
                // generate button.
                ActiveUserRoles.Reset();
                return;
            }

            // Roles are looked up by cube name for the current user.
            var cubeUserAppRoles = await _soltaRoDataService.GetCubeAppRoles(SelectedCube.Name);
            if (cubeUserAppRoles is null)
            {
                ActiveUserRoles.Reset();
                return;
            }

            // Copies the cube's roles into the shared instance, which is what CanSave reads.
            ActiveUserRoles.FromUserAppRoles(cubeUserAppRoles);
        }

        /// <summary>
        /// Called near the end of each cube reload that finds its cube, and relies on
        /// EliminationsUserSelectionState having been set by OnParametersSetAsync. For example,
        /// saved cube A and new cube B clear the saved members, store B and write to storage;
        /// reloading A again writes nothing.
        /// </summary>
        public async Task UpdateSessionStateCube(string cubeId)
        {
            // Switching to another cube drops the remembered session selections and any loaded
            // balances, then saves the new cube id.
            if (EliminationsUserSelectionState.LastCubeId != cubeId)
            {
                EliminationsUserSelectionState.LastSessionSelections.Clear();
                EliminationsUserSelectionState.LastCubeId = cubeId;
                IntercompanyBalanceItems = new ObservableCollection<IntercompanyBalanceItemViewModel>();
                CachedSourceIntercompanyBalances = new List<IntercoBalanceReconciliationDto>();
                _screenOptionsHash = string.Empty;
                await SetLastSessionSelectionState();
            }
        }

        /// <summary>
        /// Copies the current session members and hierarchy into the saved state, decides whether
        /// anything changed and, if so, drops the loaded rows before writing the state. For
        /// example, saved Scenario=Actual with hierarchy H1 and a new pick of Budget make the
        /// comparison false, so rows and hash are cleared. The first save after a cube change also
        /// counts as a change, since the cleared dictionary has 0 entries against, say, 2
        /// dimensions.
        /// </summary>
        public async Task UpdateSessionStateAndHierarchyMembers(List<DimensionViewModel> sessionDimensions, string hierarchySelection)
        {
            // The previous selections are copied before being overwritten, so the comparison below
            // can see what changed.
            var originalSelections = (EliminationsUserSelectionState?.LastSessionSelections?.ToDictionary(item => item.Key, item => item.Value)) ?? new();

            // A cleared combo stores null for its dimension rather than removing the key.
            foreach (DimensionViewModel sessionDimension in sessionDimensions)
            {
                if (EliminationsUserSelectionState?.LastSessionSelections is not null)
                    EliminationsUserSelectionState.LastSessionSelections[sessionDimension.Name] = sessionDimension.SelectedMember;
            }

            // The old hierarchy is read before it is overwritten, for the comparison below.
            var oldHierarchySelection = EliminationsUserSelectionState?.LastHierarchySelection;
            if (EliminationsUserSelectionState is not null)
                EliminationsUserSelectionState.LastHierarchySelection = hierarchySelection;

            // A change is any of three things: a different hierarchy, a different number of saved
            // entries, or a member that differs from its saved value. A dimension whose
            // SelectedMember is null never counts as changed, because the null-conditional call
            // yields null rather than false.
            var changed = oldHierarchySelection != hierarchySelection ||
                                    originalSelections.Count != sessionDimensions.Count ||
                                    sessionDimensions.Any(selection => selection.SelectedMember?.Equals(originalSelections?[selection.Name]) == false);

            if (changed)
            {
                // Loaded balances are discarded whenever the selections change, so rows are never
                // shown against selections they were not fetched for. The load key is also reset
                // so the next load does not prompt.
                this.IntercompanyBalanceItems = new ObservableCollection<IntercompanyBalanceItemViewModel>();
                CachedSourceIntercompanyBalances = new List<IntercoBalanceReconciliationDto>();
                _screenOptionsHash = string.Empty;
            }

            // The state is saved on every change, even when no selection differs.
            await SetLastSessionSelectionState();
        }

        /// <summary>
        /// Exports the cached balance records, not the on-screen rows, after a confirmation. The
        /// service builds the file in memory from the cube name, hierarchy, session selections and
        /// records; the bytes are then saved in the browser with a MIME type and file name chosen
        /// by format.
        /// </summary>
        private async Task ExportBalances(JournalExportFormat format)
        {
            try
            {
                // Nothing happens when no balances have been loaded.
                if (CachedSourceIntercompanyBalances is null || CachedSourceIntercompanyBalances.Count == 0)
                    return;
                
                // The export works from a copy of the cached list, so a reload that replaces the
                // cache during the confirm dialog does not alter the data being exported.
                var intercompanyBalancesToExport = CachedSourceIntercompanyBalances.ToList(); // Simple shallow copy - just for thread safety

                var confirmed = await _notificationService.ShowConfirm($"Export Balances as {format.ToString()}", $"Are you sure you want to export all {intercompanyBalancesToExport.Count} balances to {format.ToString()}?");
                if (confirmed)
                {
                    LoadingIsVisible = true;
                    StateHasChanged();
                    await Task.Delay(1);

                    // The options carry the chosen format to the export service.
                    var options = new JournalExportOptions()
                    {
                        Format = format,
                        MultiplePerPageOrSheet = true,
                    };

                    var sessionSelections = new Dictionary<string, string>();
                    // Dimension names must be distinct, because Dictionary.Add throws on a
                    // duplicate key.
                    SessionDimensions.ForEach(dimension => sessionSelections.Add(dimension.Name, dimension.SelectedMember));

                    // The cube name is read after the confirm dialog, so SelectedCube must still
                    // be set at this point.
                    MemoryStream memoryStream = _journalExportService.IntercompanyTransactionsExportToFile(SelectedCube.Name, SelectedIntercompanyHierarchyName, 
                        sessionSelections, intercompanyBalancesToExport, options);
                    // ToArray copies the stream's whole contents into a new byte array, whatever
                    // the stream's current position.
                    var arrayData = memoryStream.ToArray();

                    switch (format)
                    {

                        case JournalExportFormat.Pdf:
                            // The fixed file names contain no invalid characters, so
                            // TokenizeFileName returns them unchanged.
                            FileExporter.Save(JsRuntime, arrayData, "application/pdf", TokenizeFileName("Exported Balances.pdf"));
                            break;

                        case JournalExportFormat.Excel:
                        // Any format other than PDF is saved as an Excel workbook.
                        default:
                            // This is the standard MIME type for .xlsx workbooks.
                            FileExporter.Save(JsRuntime, arrayData, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", TokenizeFileName("Exported Balances.xlsx"));
                            break;

                    }
                }
            }
            catch (Exception ex)
            {
                await InvokeAsync(() => _notificationService.ShowError(ex));
            }
            finally
            {
                LoadingIsVisible = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Counts all loaded rows, valid ones and exceptions alike.
        /// </summary>
        public int TotalICBalanceCount
        {
            get
            {
                // A null list counts as zero rows.
                return IntercompanyBalanceItems?.Count ?? 0;
            }
        }

        /// <summary>
        /// Counts rows whose IsValid is true, whether or not they are ticked; it drives the
        /// generate button, its title and both generate messages.
        /// </summary>
        public int CanGenerateJournalCount
        {
            get
            {
                return IntercompanyBalanceItems?.Count((ic) => ic.IsValid) ?? 0;
            }

        }

        public int ExceptionCount
        {
            get
            {
                // For example, 10 balances with 7 valid rows give 3 exceptions.
                return TotalICBalanceCount - CanGenerateJournalCount;
            }
        }

        /// <summary>
        /// For example, with all selections made and 7 valid rows the title reads "Generate 7
        /// Journals"; with selections made but nothing loaded it reads "Generate 0 Journals".
        /// </summary>
        public string GenerateJournalsTitle
        {
            get
            {
                // The count is added to the title only once all find selections are made.
                if (!EnableFindTransactionsCommand)
                    return "Generate Journals";

                return $"Generate {CanGenerateJournalCount} Journals";
            }
        }

        private async Task<LastEliminationsUserSelectionState> GetLastSessionSelectionState()
        {
            try
            {
                // A missing key, or a failed read, produces a fresh state with no cube and empty
                // selections. The result is therefore never null when the storage call succeeds
                // without a value.
                var contains = await _localStorage.ContainKeyAsync(SelectionSessionStateKey);
                if (contains)
                {
                    // The stored JSON is read back as a LastEliminationsUserSelectionState by
                    // Blazored.LocalStorage.
                    return await _localStorage.GetItemAsync<LastEliminationsUserSelectionState>(SelectionSessionStateKey);
                }
            }
            catch
            {
                // _localStorage throws an exception when JS Interop is not loaded yet 
                // and the Get method is called during pre-rendering
            }

            return new LastEliminationsUserSelectionState();
        }

        /// <summary>
        /// Writes the whole state object, replacing whatever was stored under the key.
        /// </summary>
        private async Task SetLastSessionSelectionState()
        {
            try
            {
                // A failed write is ignored, so the selections are simply not remembered for the
                // next visit.
                await _localStorage.SetItemAsync(SelectionSessionStateKey, EliminationsUserSelectionState);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replace any invalid file name chars with underscore '_'
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private string TokenizeFileName(string fileName)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(fileName))
            {
                return fileName;
            }

            // For example, "Q1/Exported Balances.pdf" becomes "Q1_Exported Balances.pdf", because
            // '/' is invalid in file names on every platform.
            char[] invalidFileNameChars = Path.GetInvalidFileNameChars();

            // Each character is mapped one to one, so the result has the same length as the input.
            string result = new string(fileName
                .Select(ch => invalidFileNameChars.Contains(ch) ? '_' : ch)
                .ToArray());

            return result;
        }
    }
}
#pragma warning restore 1591
namespace __Blazor.ElneNia.SoltaRo.WebApp.UI.Eliminations.IntercompanyEliminationsView
{
    #pragma warning disable 1591

    /// <summary>
    /// Helpers that let each Telerik component's generic types be inferred from the arguments, so
    /// TItem and TValue need not be written where the component is used. Each opens one component,
    /// sets its parameters by nameof with the sequence numbers it is given, and closes it. The file
    /// modifier keeps the class visible only within this file.
    /// </summary>
    file static class TypeInference
    {
        /// <summary>
        /// Cube combo: TItem is inferred from IntercompanyCubes and TValue from
        /// SelectedIntercompanyCubeId; it sets Placeholder, AllowCustom and Virtual but no
        /// OnChange.
        /// </summary>
        public static void CreateTelerikComboBox_0<TItem, TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Collections.Generic.IEnumerable<TItem> __arg0, int __seq1, global::System.String __arg1, int __seq2, global::System.String __arg2, int __seq3, global::System.String __arg3, int __seq4, global::System.Boolean __arg4, int __seq5, global::System.Boolean __arg5, int __seq6, global::System.String __arg6, int __seq7, TValue __arg7, int __seq8, global::Microsoft.AspNetCore.Components.EventCallback<TValue> __arg8, int __seq9, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> __arg9)
        {
        __builder.OpenComponent<global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>>(seq);
        __builder.AddComponentParameter(__seq0, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Data), __arg0);
        __builder.AddComponentParameter(__seq1, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.TextField), __arg1);
        __builder.AddComponentParameter(__seq2, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.ValueField), __arg2);
        __builder.AddComponentParameter(__seq3, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Placeholder), __arg3);
        __builder.AddComponentParameter(__seq4, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.AllowCustom), __arg4);
        __builder.AddComponentParameter(__seq5, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Virtual), __arg5);
        __builder.AddComponentParameter(__seq6, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Width), __arg6);
        __builder.AddComponentParameter(__seq7, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Value), __arg7);
        __builder.AddComponentParameter(__seq8, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.ValueChanged), __arg8);
        __builder.AddComponentParameter(__seq9, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.ValueExpression), __arg9);
        __builder.CloseComponent();
        }
        /// <summary>
        /// Session member combo: adds OnChange and takes Virtual before AllowCustom and
        /// Placeholder, matching the argument order of its call.
        /// </summary>
        public static void CreateTelerikComboBox_1<TItem, TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Collections.Generic.IEnumerable<TItem> __arg0, int __seq1, global::System.String __arg1, int __seq2, global::System.String __arg2, int __seq3, global::System.Boolean __arg3, int __seq4, global::System.Boolean __arg4, int __seq5, global::System.String __arg5, int __seq6, global::System.String __arg6, int __seq7, global::Microsoft.AspNetCore.Components.EventCallback<object> __arg7, int __seq8, TValue __arg8, int __seq9, global::Microsoft.AspNetCore.Components.EventCallback<TValue> __arg9, int __seq10, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> __arg10)
        {
        __builder.OpenComponent<global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>>(seq);
        __builder.AddComponentParameter(__seq0, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Data), __arg0);
        __builder.AddComponentParameter(__seq1, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.TextField), __arg1);
        __builder.AddComponentParameter(__seq2, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.ValueField), __arg2);
        __builder.AddComponentParameter(__seq3, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Virtual), __arg3);
        __builder.AddComponentParameter(__seq4, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.AllowCustom), __arg4);
        __builder.AddComponentParameter(__seq5, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Placeholder), __arg5);
        __builder.AddComponentParameter(__seq6, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Width), __arg6);
        __builder.AddComponentParameter(__seq7, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.OnChange), __arg7);
        __builder.AddComponentParameter(__seq8, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Value), __arg8);
        __builder.AddComponentParameter(__seq9, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.ValueChanged), __arg9);
        __builder.AddComponentParameter(__seq10, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.ValueExpression), __arg10);
        __builder.CloseComponent();
        }
        /// <summary>
        /// Hierarchy combo: the same parameters as the session combo, with Placeholder, AllowCustom
        /// and Virtual in the cube combo's order.
        /// </summary>
        public static void CreateTelerikComboBox_2<TItem, TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Collections.Generic.IEnumerable<TItem> __arg0, int __seq1, global::System.String __arg1, int __seq2, global::System.String __arg2, int __seq3, global::System.String __arg3, int __seq4, global::System.Boolean __arg4, int __seq5, global::System.Boolean __arg5, int __seq6, global::System.String __arg6, int __seq7, global::Microsoft.AspNetCore.Components.EventCallback<object> __arg7, int __seq8, TValue __arg8, int __seq9, global::Microsoft.AspNetCore.Components.EventCallback<TValue> __arg9, int __seq10, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> __arg10)
        {
        __builder.OpenComponent<global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>>(seq);
        __builder.AddComponentParameter(__seq0, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Data), __arg0);
        __builder.AddComponentParameter(__seq1, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.TextField), __arg1);
        __builder.AddComponentParameter(__seq2, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.ValueField), __arg2);
        __builder.AddComponentParameter(__seq3, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Placeholder), __arg3);
        __builder.AddComponentParameter(__seq4, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.AllowCustom), __arg4);
        __builder.AddComponentParameter(__seq5, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Virtual), __arg5);
        __builder.AddComponentParameter(__seq6, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Width), __arg6);
        __builder.AddComponentParameter(__seq7, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.OnChange), __arg7);
        __builder.AddComponentParameter(__seq8, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Value), __arg8);
        __builder.AddComponentParameter(__seq9, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.ValueChanged), __arg9);
        __builder.AddComponentParameter(__seq10, nameof(global::Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.ValueExpression), __arg10);
        __builder.CloseComponent();
        }
        /// <summary>
        /// Balances grid: TItem is inferred from the balance rows and the two state callbacks, and
        /// the column fragment is passed as TreeListColumns.
        /// </summary>
        public static void CreateTelerikTreeList_3<TItem>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Boolean __arg0, int __seq1, global::System.Boolean __arg1, int __seq2, global::System.Boolean __arg2, int __seq3, global::System.Int32 __arg3, int __seq4, global::Telerik.Blazor.TreeListFilterMode __arg4, int __seq5, global::Telerik.Blazor.FilterMenuType __arg5, int __seq6, global::System.Collections.Generic.IEnumerable<TItem> __arg6, int __seq7, global::Microsoft.AspNetCore.Components.EventCallback<global::Telerik.Blazor.Components.TreeListStateEventArgs<TItem>> __arg7, int __seq8, global::Microsoft.AspNetCore.Components.EventCallback<global::Telerik.Blazor.Components.TreeListStateEventArgs<TItem>> __arg8, int __seq9, global::Microsoft.AspNetCore.Components.RenderFragment __arg9)
        {
        __builder.OpenComponent<global::Telerik.Blazor.Components.TelerikTreeList<TItem>>(seq);
        __builder.AddComponentParameter(__seq0, nameof(global::Telerik.Blazor.Components.TelerikTreeList<TItem>.Pageable), __arg0);
        __builder.AddComponentParameter(__seq1, nameof(global::Telerik.Blazor.Components.TelerikTreeList<TItem>.Sortable), __arg1);
        __builder.AddComponentParameter(__seq2, nameof(global::Telerik.Blazor.Components.TelerikTreeList<TItem>.Reorderable), __arg2);
        __builder.AddComponentParameter(__seq3, nameof(global::Telerik.Blazor.Components.TelerikTreeList<TItem>.PageSize), __arg3);
        __builder.AddComponentParameter(__seq4, nameof(global::Telerik.Blazor.Components.TelerikTreeList<TItem>.FilterMode), __arg4);
        __builder.AddComponentParameter(__seq5, nameof(global::Telerik.Blazor.Components.TelerikTreeList<TItem>.FilterMenuType), __arg5);
        __builder.AddComponentParameter(__seq6, nameof(global::Telerik.Blazor.Components.TelerikTreeList<TItem>.Data), __arg6);
        __builder.AddComponentParameter(__seq7, nameof(global::Telerik.Blazor.Components.TelerikTreeList<TItem>.OnStateInit), __arg7);
        __builder.AddComponentParameter(__seq8, nameof(global::Telerik.Blazor.Components.TelerikTreeList<TItem>.OnStateChanged), __arg8);
        __builder.AddComponentParameter(__seq9, nameof(global::Telerik.Blazor.Components.TelerikTreeList<TItem>.TreeListColumns), __arg9);
        __builder.CloseComponent();
        }
    }
    #pragma warning restore 1591
}
