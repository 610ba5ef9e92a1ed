/*
 * Blazor component, built in code, that lists contacts in a tree on the left and edits the
 * selected contact in a property sheet on the right, with toolbar buttons to import and export
 * contacts as a spreadsheet. UpdateContacts reads every contact from _contactService, derives the
 * tag, custom-field and approver lists, and merges the result into ContactsTreeData while keeping
 * existing row view models and the current selection. It runs on every parameter set and whenever
 * the contact repository raises OnContactsUpdated; that subscription is added in OnInitialized and
 * removed in Dispose. Editors write straight into the ContactViewModel behind SelectedContact.
 * Handlers catch exceptions and show them through the notification service instead of letting them
 * escape.
 */
using Aspose.Cells;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Authentication;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry.Types;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Contact;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Adaptive.Plugin;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.WebApp.UI.AddressBook.ViewModels;
using ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;
using ElneNia.SoltaRo.Web.Common.UI.Dialogs;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.Utils;
using ElneNia.Utils.Static;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Telerik.Blazor.Components;
using PropertyListControls = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;

namespace ElneNia.SoltaRo.WebApp.UI.AddressBook;

/// <summary>
/// Implements IDisposable only so the repository event subscription made in OnInitialized can be
/// removed when the component is torn down.
/// </summary>
public class AddressBookView : ComponentBase, IDisposable
{
    /// <summary>
    /// All dependencies are injected properties, so Blazor assigns them before OnInitialized and
    /// BuildRenderTree run. Render fragments and handlers can therefore use them freely.
    /// </summary>
    [Inject] private IContributionAuthenticationService _contributionAuthenticationService { get; set; }
    [Inject] private IServerLicenseProvider _serverLicenseProvider { get; set; }
    [Inject] private IAuthenticationRepositoryService _authenticationRepositoryService { get; set; }

    [Inject] private IAuditCustomerUserSessionActivityService _userSessionActivity { get; set; }
    
    /// <summary>
    /// Used both to get the AdaptiveServiceProvider for dimension metadata and to describe each
    /// access rule when its row is rendered.
    /// </summary>
    [Inject] private IUserScopedPluginServiceProviderHostRw _pluginServiceProviderHost { get; set; }
    

    [Inject] private IDialogService _dialogService { get; set; }
    [Inject] private ILogger<AddressBookView> _logger { get; set; }
    [Inject] private IJSRuntime JsRuntime { get; set; }
    [Inject] private IDatasourceRepositoryService _datasourceRepositoryService { get; set; }

    [Inject] private IUserNotifyService _notificationService { get; set; }
    [Inject] private IDistributorRepositoryService _distributorRepositoryService { get; set; }

    /// <summary>
    /// Source of contact data for reads, creation, deletion, import and export.
    /// _contactRepositoryService below is used only for its OnContactsUpdated event.
    /// </summary>
    [Inject] private IContactService _contactService { get; set; }

    [Inject] private IContactRepositoryService _contactRepositoryService { get; set; }
    
    /// <summary>
    /// Rows shown by the tree list, kept sorted by Name. UpdateContacts always assigns a new list,
    /// so the tree receives a fresh Data reference after each refresh.
    /// </summary>
    public List<TreeRecipientViewModel> ContactsTreeData { get; set; } = new();

    /// <summary>
    /// Selection set shared with the tree list. The tree writes it back through
    /// SelectedItemsChanged, and UpdateContacts trims it to at most one item.
    /// </summary>
    public IEnumerable<TreeRecipientViewModel> SelectedTreeItems { get; set; } = new List<TreeRecipientViewModel>();

    /// <summary>
    /// First selected row's view model, or null when nothing is selected. The property pane and the
    /// delete button both depend on it being non-null.
    /// </summary>
    public ContactViewModel SelectedContact => SelectedTreeItems?.FirstOrDefault()?.ContactViewModel;
    /// <summary>
    /// Distinct custom field names across all contacts, in first-seen order over the name-sorted
    /// contacts. Every name gets a row in the Custom Fields category for whichever contact is
    /// selected.
    /// </summary>
    public List<string> CustomFields { get; set; }
    /// <summary>
    /// Options offered by the tags multiselect. UpdateContacts rebuilds it from every contact's
    /// tags, and OnAddTag appends to it.
    /// </summary>
    public List<string> AllTags { get; set; } = new List<string>();
    public List<string> AccessRuleFields { get; set; }

    /// <summary>
    /// Built from every contact as an Id/Name pair, whether or not the contact is flagged as an
    /// approver.
    /// </summary>
    public List<ContactSelectViewModel> AllApprovers { get; set; } = new List<ContactSelectViewModel>();

    /// <summary>
    /// Builds the markup by hand: a toolbar with Import and Export, then a splitter holding the
    /// contact tree and the property sheet. Sequence numbers restart at 0 inside each nested
    /// RenderFragment and must stay fixed for each call site so the diff can match frames between
    /// renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "Id", "addressbookview-div-main");
        builder.AddAttribute(2, "class", "recipients-content");

        builder.OpenComponent<TelerikToolBar>(3);
        builder.AddComponentParameter(4, "Class", "recipients-toolbar");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(toolbar =>
        {
            // A styled label stands in for a button. Its "for" attribute targets the hidden
            // InputFile's id, so clicking the label opens the file picker.
            toolbar.OpenComponent<ToolBarTemplateItem>(0);
            toolbar.AddAttribute(1, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenElement(0, "label");
                item.AddAttribute(1, "for", "uploadInput");
                item.AddAttribute(2, "class",
                    "k-button telerik-blazor k-button-solid k-button-md k-button-rectangle k-rounded-md k-button-solid-base mb-sm");
                item.OpenComponent<InputFile>(3);
                item.AddComponentParameter(4, "id", "uploadInput");
                // Choosing a file starts ImportContacts. Because the callback is created with this
                // as receiver, the component re-renders after the handler completes.
                item.AddComponentParameter(5, "OnChange",
                    EventCallback.Factory.Create<InputFileChangeEventArgs>(this, ImportContacts));
                item.AddComponentParameter(6, "hidden", true);
                item.CloseComponent();
                item.AddMarkupContent(7, "<span class=\"k-button-icon fa far fa-upload\"></span>");
                item.AddMarkupContent(8, "<span class=\"k-button-text\">Import...</span>");
                item.CloseElement();
            }));
            toolbar.CloseComponent();

            // Numbering continues from 2 because frames inside one fragment need distinct sequence
            // numbers, even across separate components.
            toolbar.OpenComponent<ToolBarButton>(2);
            toolbar.AddComponentParameter(3, "Icon", "fa far fa-download");
            toolbar.AddComponentParameter(4, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, ExportContacts));
            toolbar.AddAttribute(5, "ChildContent", (RenderFragment)(button => button.AddContent(0, "Export...")));
            toolbar.CloseComponent();
        }));
        builder.CloseComponent();

        // The left pane starts at 300px, can be resized only between 10% and 50% of the width, and
        // cannot be collapsed.
        builder.OpenComponent<TelerikSplitter>(6);
        builder.AddComponentParameter(7, "Height", "100%");
        builder.AddComponentParameter(8, "Width", "100%");
        builder.AddComponentParameter(9, "Class", "recipients-splitter");
        builder.AddAttribute(10, "SplitterPanes", (RenderFragment)(panes =>
        {
            panes.OpenComponent<SplitterPane>(0);
            panes.AddComponentParameter(1, "Size", "300px");
            panes.AddComponentParameter(2, "Min", "10%");
            panes.AddComponentParameter(3, "Max", "50%");
            panes.AddComponentParameter(4, "Collapsible", false);
            panes.AddComponentParameter(5, "Class", "recipients-splitter-left-pane");
            // Method groups are converted to RenderFragments, so both panes are rebuilt from
            // current state on every render.
            panes.AddAttribute(6, "ChildContent", (RenderFragment)BuildContactsPane);
            panes.CloseComponent();

            panes.OpenComponent<SplitterPane>(7);
            panes.AddComponentParameter(8, "Class", "recipients-splitter-right-pane");
            panes.AddAttribute(9, "ChildContent", (RenderFragment)BuildContactProperties);
            panes.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void BuildContactsPane(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "recipient-tree-container");

        // Single-selection tree list bound to ContactsTreeData. HasChildrenField names the
        // view-model property the tree reads to decide whether a row can expand.
        builder.OpenComponent<TelerikTreeList<TreeRecipientViewModel>>(2);
        builder.AddComponentParameter(3, "Data", ContactsTreeData);
        builder.AddComponentParameter(4, "SelectionMode", Telerik.Blazor.TreeListSelectionMode.Single);
        builder.AddComponentParameter(5, "HasChildrenField", "HasChildren");
        builder.AddComponentParameter(6, "Class", "recipients-tree");
        // Two-way selection: the current set goes in, and the callback stores the user's choice.
        // The resulting re-render switches the property pane to the newly selected contact.
        builder.AddComponentParameter(7, "SelectedItems", SelectedTreeItems);
        builder.AddComponentParameter(8, "SelectedItemsChanged",
            EventCallback.Factory.Create<IEnumerable<TreeRecipientViewModel>>(this,
                items => SelectedTreeItems = items));
        // Shown only while ContactsTreeData is empty. It offers the same CreateNewContact action
        // as the plus button beneath the tree.
        builder.AddComponentParameter(9, "NoDataTemplate", (RenderFragment)(noData =>
        {
            noData.OpenElement(0, "div");
            noData.AddAttribute(1, "class", "nodata-section");
            noData.AddMarkupContent(2, "<div class=\"nodata-text\">Begin by adding a contact</div>");
            noData.OpenComponent<TelerikButton>(3);
            noData.AddComponentParameter(4, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, CreateNewContact));
            noData.AddComponentParameter(5, "Title", "Add a contact");
            noData.AddComponentParameter(6, "FillMode", "flat");
            noData.AddComponentParameter(7, "Rounded", "lg");
            noData.AddComponentParameter(8, "Size", "lg");
            noData.AddAttribute(9, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(0, "<i class=\"fa far fa-plus\"></i>");
                content.AddMarkupContent(1, "<span>Add a Contact</span>");
            }));
            noData.CloseComponent();
            noData.CloseElement();
        }));
        builder.AddComponentParameter(10, "TreeListColumns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<TreeListColumn>(0);
            columns.AddComponentParameter(1, "Editable", false);
            columns.AddComponentParameter(2, "Expandable", true);
            columns.AddComponentParameter(3, "Field", "Name");
            // The column template receives an untyped context, so the pattern match guards the
            // cast. Anything that is not a TreeRecipientViewModel renders an empty cell.
            columns.AddAttribute(4, "Template", (RenderFragment<object>)(context => cell =>
            {
                if (context is TreeRecipientViewModel recipient)
                {
                    cell.OpenElement(0, "div");
                    cell.AddAttribute(1, "class", "tree-recipient");
                    cell.AddMarkupContent(2, "<i class=\"fa far fa-user\"></i>");
                    cell.AddContent(3, recipient.Name);
                    cell.CloseElement();
                }
            }));
            columns.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "tree-btns ");

        builder.OpenComponent<TelerikButton>(13);
        builder.AddComponentParameter(14, "Title", "Add a Contact");
        builder.AddComponentParameter(15, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, CreateNewContact));
        builder.AddComponentParameter(16, "Class", "tree-btn");
        builder.AddAttribute(17, "ChildContent",
            (RenderFragment)(content => content.AddMarkupContent(0, "<i class=\"fa far fa-plus\"></i>")));
        builder.CloseComponent();

        builder.OpenComponent<TelerikButton>(18);
        builder.AddComponentParameter(19, "Title", "Delete Contact");
        builder.AddComponentParameter(20, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, DeleteRecipient));
        builder.AddComponentParameter(21, "Class", "tree-btn");
        // Disabled while no contact is selected. DeleteRecipient repeats the null check in case it
        // is reached some other way.
        builder.AddComponentParameter(22, "Enabled", SelectedContact != null);
        builder.AddAttribute(23, "ChildContent",
            (RenderFragment)(content => content.AddMarkupContent(0, "<i class=\"fa far fa-trash\"></i>")));
        builder.CloseComponent();

        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildContactProperties(RenderTreeBuilder builder)
    {
        // Property sheet for the selected contact. When SelectedContact is null, the fragment
        // returns before opening any category, which lets every category below dereference it
        // without checks.
        builder.OpenComponent<PropertyListControls.PropertyList>(0);
        builder.AddComponentParameter(1, "Width", "800px");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(categories =>
        {
            if (SelectedContact == null)
                return;

            //General
            categories.OpenComponent<PropertyListControls.Category>(0);
            categories.AddComponentParameter(1, "Title", "General");
            categories.AddAttribute(2, "ChildContent", (RenderFragment)(rows =>
            {
                rows.OpenComponent<PropertyListControls.Row>(0);
                rows.AddComponentParameter(1, "Title", "Name");
                rows.AddAttribute(2, "ChildContent", (RenderFragment)(editor =>
                {
                    editor.OpenComponent<TelerikTextBox>(0);
                    editor.AddComponentParameter(1, "Width", "100%");
                    // Written back on OnChange, when the edit is committed. StateHasChanged then
                    // refreshes the tree label, which shows the same Name.
                    editor.AddComponentParameter(2, "Value", SelectedContact.Name);
                    editor.AddComponentParameter(3, "OnChange", EventCallback.Factory.Create<object>(this,
                        (object value) =>
                        {
                            SelectedContact.Name = value?.ToString();
                            StateHasChanged();
                        }));
                    editor.CloseComponent();
                }));
                rows.CloseComponent();

                rows.OpenComponent<PropertyListControls.Row>(3);
                rows.AddComponentParameter(4, "Title", "Tags");
                // The plus button adds a new option to AllTags through OnAddTag. It does not
                // attach the new tag to the contact.
                rows.AddAttribute(5, "CommandContent", (RenderFragment)(commands =>
                {
                    commands.OpenComponent<TelerikButton>(0);
                    commands.AddComponentParameter(1, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, OnAddTag));
                    commands.AddComponentParameter(2, "Icon", "far fa-plus");
                    commands.CloseComponent();
                }));
                rows.AddAttribute(6, "ChildContent", (RenderFragment)(editor =>
                {
                    // AllowCustom lets the user type tags that are not yet in AllTags. Value,
                    // ValueChanged and ValueExpression together give two-way binding directly to
                    // SelectedContact.Tags.
                    editor.OpenComponent<TelerikMultiSelect<string, string>>(0);
                    editor.AddComponentParameter(1, "Class", "recipients-tags-editor");
                    editor.AddComponentParameter(2, "AllowCustom", true);
                    editor.AddComponentParameter(3, "Width", "100%");
                    editor.AddComponentParameter(4, "Placeholder", "Tags");
                    editor.AddComponentParameter(5, "Data", AllTags);
                    editor.AddComponentParameter(6, "TextField", "Name");
                    editor.AddComponentParameter(7, "ValueField", "Value");
                    editor.AddComponentParameter(8, "Value", SelectedContact.Tags);
                    editor.AddComponentParameter(9, "ValueChanged",
                        EventCallback.Factory.Create<List<string>>(this, tags => SelectedContact.Tags = tags));
                    editor.AddComponentParameter(10, "ValueExpression",
                        (Expression<Func<List<string>>>)(() => SelectedContact.Tags));
                    editor.CloseComponent();
                }));
                rows.CloseComponent();
            }));
            categories.CloseComponent();

            //Distribution
            categories.OpenComponent<PropertyListControls.Category>(3);
            categories.AddComponentParameter(4, "Title", "Distribution");
            categories.AddAttribute(5, "ChildContent", (RenderFragment)(rows =>
            {
                // One row for each field of each enabled distributor. Values are stored on the
                // contact under the pair of DistributionId and field Id.
                foreach (var distributor in PluginFactoryService.GetEnabledPluginDistributionInfos(_distributorRepositoryService))
                {
                    foreach (var field in distributor.Fields)
                    {
                        // Rows created in a loop reuse the same sequence numbers on each
                        // iteration, which is the expected pattern for repeated frames.
                        rows.OpenComponent<PropertyListControls.Row>(0);
                        rows.AddComponentParameter(1, "Title", field.Display);
                        rows.AddAttribute(2, "ChildContent", (RenderFragment)(editor =>
                        {
                            editor.OpenComponent<TelerikTextBox>(0);
                            editor.AddComponentParameter(1, "Width", "100%");
                            editor.AddComponentParameter(2, "Class", "recipients-field-editor");
                            // The foreach variables distributor and field are fresh on each
                            // iteration, so each editor's closures read and write its own field.
                            editor.AddComponentParameter(3, "Value",
                                SelectedContact.GetDistroValue(distributor.DistributionId, field.Id));
                            editor.AddComponentParameter(4, "OnChange", EventCallback.Factory.Create<object>(this,
                                async (object value) =>
                                    await SelectedContact.SetDistroValue(distributor.DistributionId, field.Id,
                                        value?.ToString())));
                            editor.CloseComponent();
                        }));
                        rows.CloseComponent();
                    }
                }
            }));
            categories.CloseComponent();

            //Custom fields
            categories.OpenComponent<PropertyListControls.Category>(6);
            categories.AddComponentParameter(7, "Title", "Custom Fields");
            categories.AddAttribute(8, "TitleContent", (RenderFragment)(title =>
            {
                title.OpenComponent<TelerikButton>(0);
                title.AddComponentParameter(1, "Title", "Add a Custom Field");
                title.AddComponentParameter(2, "Icon", "far fa-plus");
                title.AddComponentParameter(3, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, OnCustomFieldAdd));
                title.CloseComponent();
            }));
            categories.AddAttribute(9, "ChildContent", (RenderFragment)(rows =>
            {
                // Every known custom field name gets a row, even when the selected contact has no
                // value for it yet.
                foreach (var customField in CustomFields)
                {
                    rows.OpenComponent<PropertyListControls.Row>(0);
                    rows.AddComponentParameter(1, "Title", customField);
                    rows.AddAttribute(2, "CommandContent", (RenderFragment)(commands =>
                    {
                        commands.OpenComponent<TelerikButton>(0);
                        commands.AddComponentParameter(1, "Title", "Delete Custom Field");
                        commands.AddComponentParameter(2, "Icon", "far fa-trash");
                        commands.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                            async () => await OnCustomFieldRemove(customField)));
                        commands.CloseComponent();
                    }));
                    rows.AddAttribute(3, "ChildContent", (RenderFragment)(editor =>
                    {
                        editor.OpenComponent<TelerikTextBox>(0);
                        editor.AddComponentParameter(1, "Width", "100%");
                        editor.AddComponentParameter(2, "Class", "recipients-field-editor");
                        editor.AddComponentParameter(3, "Value", SelectedContact.GetCustomField(customField));
                        editor.AddComponentParameter(4, "OnChange", EventCallback.Factory.Create<object>(this,
                            (object value) => { SelectedContact.SetCustomField(customField, value?.ToString()); }));
                        editor.CloseComponent();
                    }));
                    rows.CloseComponent();
                }
            }));
            categories.CloseComponent();

            //Access rules
            if (_datasourceRepositoryService.HasConnections<AdaptiveStoredConnection>())
            {
                // This category appears only when at least one AdaptiveStoredConnection exists.
                // Its sequence numbers 10 to 13 stay distinct from the other categories so the
                // diff can tell when the category appears or disappears.
                categories.OpenComponent<PropertyListControls.Category>(10);
                categories.AddComponentParameter(11, "Title", "Access Rules");
                categories.AddAttribute(12, "TitleContent", (RenderFragment)(title =>
                {
                    title.OpenComponent<TelerikButton>(0);
                    title.AddComponentParameter(1, "Title", "Add an Access Rule");
                    title.AddComponentParameter(2, "Icon", "far fa-plus");
                    title.AddComponentParameter(3, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, OnAccessRuleAdd));
                    title.CloseComponent();
                }));
                categories.AddAttribute(13, "ChildContent", (RenderFragment)(rows =>
                {
                    // One row per access rule, titled by its dimension. The edit and delete
                    // buttons capture that row's rule.
                    foreach (var accessRule in SelectedContact.GetAccessRules())
                    {
                        rows.OpenComponent<PropertyListControls.Row>(0);
                        rows.AddComponentParameter(1, "Title", accessRule.Dimension);
                        rows.AddAttribute(2, "CommandContent", (RenderFragment)(commands =>
                        {
                            commands.OpenComponent<TelerikButton>(0);
                            commands.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                                async () => await OnAccessRuleEdit(accessRule)));
                            commands.AddComponentParameter(2, "Icon", "far fa-pencil");
                            commands.CloseComponent();

                            commands.OpenComponent<TelerikButton>(3);
                            commands.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                                async () => await OnAccessRuleDelete(accessRule)));
                            commands.AddComponentParameter(5, "Icon", "far fa-trash");
                            commands.CloseComponent();
                        }));
                        rows.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
                            content.AddContent(0,
                                AsyncHelper.RunSync(() => accessRule.GetDescription(_pluginServiceProviderHost)))));
                        rows.CloseComponent();
                    }
                }));
                categories.CloseComponent();
            }

            //Data collection: the contributor's e-mail (their logon) and flags
            categories.OpenComponent<PropertyListControls.Category>(14);
            // Both command buttons look up the login account by this contact's Email. Changing the
            // email here changes which account they act on.
            categories.AddComponentParameter(15, "Title", "Data Collection");
            categories.AddAttribute(16, "ChildContent", (RenderFragment)(rows =>
            {
                rows.OpenComponent<PropertyListControls.Row>(0);
                rows.AddComponentParameter(1, "Title", "Email");
                rows.AddAttribute(2, "CommandContent", (RenderFragment)(commands =>
                {
                    commands.OpenComponent<TelerikButton>(0);
                    commands.AddComponentParameter(1, "Title", "Unlock Account");
                    commands.AddComponentParameter(2, "Icon", "far fa-unlock");
                    commands.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnUnlock));
                    commands.CloseComponent();
                    commands.OpenComponent<TelerikButton>(4);
                    commands.AddComponentParameter(5, "Title", "Reset Password");
                    commands.AddComponentParameter(6, "Icon", "far fa-key");
                    commands.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnResetPassword));
                    commands.CloseComponent();
                }));
                rows.AddAttribute(3, "ChildContent", (RenderFragment)(editor =>
                {
                    editor.OpenComponent<TelerikTextBox>(0);
                    editor.AddComponentParameter(1, "Width", "100%");
                    editor.AddComponentParameter(2, "Class", "recipients-email-editor");
                    editor.AddComponentParameter(3, "Value", SelectedContact.Email);
                    editor.AddComponentParameter(4, "OnChange", EventCallback.Factory.Create<object>(this,
                        (object value) => { SelectedContact.Email = value?.ToString(); }));
                    editor.CloseComponent();
                }));
                rows.CloseComponent();

                // Builds the Contributor and Approver checkbox rows from one loop. Each tuple
                // holds a title, the flag's current value read at render time, and a setter that
                // writes to SelectedContact. A title of "Contributor" yields the class
                // "recipients-contributor-editor".
                foreach (var (title, value, set) in new (string, bool, Action<bool>)[]
                {
                    ("Contributor", SelectedContact.IsContributor, v => SelectedContact.IsContributor = v),
                    ("Approver", SelectedContact.IsApprover, v => SelectedContact.IsApprover = v)
                })
                {
                    rows.OpenComponent<PropertyListControls.Row>(4);
                    rows.AddComponentParameter(5, "Title", title);
                    rows.AddAttribute(6, "ChildContent", (RenderFragment)(editor =>
                    {
                        editor.OpenComponent<TelerikCheckBox<bool>>(0);
                        editor.AddComponentParameter(1, "Class", "recipients-" + title.ToLower() + "-editor");
                        editor.AddComponentParameter(2, "Value", value);
                        // The Action<bool> setter becomes the EventCallback. The checkbox's new
                        // value is read again from SelectedContact on the next render.
                        editor.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<bool>(this, set));
                        editor.CloseComponent();
                    }));
                    rows.CloseComponent();
                }
            }));
            categories.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Subscribes so that changes made outside this component refresh the tree. Dispose removes the
    /// same handler, so both must keep referring to the same method.
    /// </summary>
    protected override void OnInitialized()
    {
        _contactRepositoryService.OnContactsUpdated += OnDatabaseRepositoryServiceOnOnContactsUpdated;
        base.OnInitialized();
    }

    /// <summary>
    /// Passes refreshState true because the event arrives outside Blazor's own event handling, so
    /// no render would otherwise follow.
    /// </summary>
    private void OnDatabaseRepositoryServiceOnOnContactsUpdated() => UpdateContacts(true);

    /// <summary>
    /// Runs before the first render and again whenever parameters are supplied. A render follows
    /// anyway, so no explicit refresh is requested.
    /// </summary>
    protected override void OnParametersSet()
    {
        UpdateContacts();
        base.OnParametersSet();
    }

    /// <summary>
    /// Returns the remaining-count label taken from the contribution license information.
    /// </summary>
    public string GetContributionUserCountLabel()
    {
        var licenseInfo = _contributionAuthenticationService.GetContributionLicenseInfo();

        return licenseInfo.GetRemainingLabel();
    }

    /// <summary>
    /// Reloads all contacts and merges them into the tree. For example, if the tree holds A and B
    /// and the service returns B and C: B is reloaded in place, A is dropped, C is appended, and
    /// the result is sorted to B, C. Existing view models are reused, so rows keep their identity
    /// across refreshes.
    /// </summary>
    private void UpdateContacts(bool refreshState = false)
    {
        try
        {
            // Sorting by Name here also fixes the first-seen order of the tag and custom-field
            // lists derived below.
            var allContacts = _contactService.GetContacts().OrderBy(x => x.Name).ToList();

            AllTags = allContacts.SelectMany(x => x.GetTags()).Distinct().ToList();
            CustomFields = allContacts.SelectMany(x => x.GetCustomFieldNames()).Distinct().ToList();

            AllApprovers = allContacts
                .Select(x =>
                {
                    return new ContactSelectViewModel(x.Id, x.Name);
                })
                .ToList();

            // An empty tree, on first load or after every contact was removed, is simply built
            // from scratch.
            if (!ContactsTreeData.Any())
            {
                ContactsTreeData = allContacts
                    .Select(x =>
                    {
                        return new TreeRecipientViewModel(
                            new ContactViewModel(x, _contactService, _userSessionActivity));
                    })
                    .ToList();
            }
            else
            {
                // newContactsList is a working copy of the rows, and contactModels shrinks to the
                // contacts that have no row yet. The loop walks a snapshot so rows can be removed
                // from newContactsList while iterating.
                var newContactsList = ContactsTreeData.ToList();
                var contactModels = allContacts.ToList();

                foreach (var existingGroup in newContactsList.ToList())
                {
                    // Rows are matched to contacts by Id, so a renamed contact keeps its row.
                    var compareContact = allContacts.FirstOrDefault(x => x.Id == existingGroup.Id);

                    if (compareContact != null)
                    {
                        contactModels.Remove(compareContact);

                        // Refreshes the existing view model from the stored contact instead of
                        // replacing it.
                        existingGroup.ContactViewModel.ReloadModel(compareContact);
                    }
                    else
                    {
                        newContactsList.Remove(existingGroup);
                    }
                }

                // Whatever is left in contactModels had no matching row, so each gets a new one.
                newContactsList.AddRange(contactModels
                    .Select(x =>
                    {
                        return new TreeRecipientViewModel(
                            new ContactViewModel(x, _contactService, _userSessionActivity));
                    }));

                // Sorted by the view models' Name, after the merge has reloaded them.
                ContactsTreeData = newContactsList.OrderBy(x => x.Name).ToList();
            }

            //Maintain previously selected item
            if (SelectedTreeItems.Any())
            {
                // Looks up the previous selection by Id in the new list, because the selected
                // object may no longer be in it. If that contact is gone, the selection is cleared
                // and the next step picks a default.
                var tempSelectedRecipient = ContactsTreeData.FirstOrDefault(x => x.Id == SelectedContact.Id);

                if (tempSelectedRecipient != null)
                {
                    SelectedTreeItems = new TreeRecipientViewModel[]
                    {
                        tempSelectedRecipient
                    };
                }
                else
                    SelectedTreeItems = new List<TreeRecipientViewModel>();
            }

            // With nothing selected, the first row is chosen. When there are no contacts, the
            // selection stays empty and the property pane shows nothing.
            if (!SelectedTreeItems.Any())
            {
                if (ContactsTreeData.Any())
                {
                    SelectedTreeItems = new TreeRecipientViewModel[]
                    {
                        ContactsTreeData.First()
                    };
                }
                else
                {
                    SelectedTreeItems = new List<TreeRecipientViewModel>();
                }
            }

            // InvokeAsync runs StateHasChanged on the renderer's dispatcher. This matters when the
            // call comes from the repository event rather than from a UI handler.
            if (refreshState)
                InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            // Any failure is shown to the user, and the fields assigned before the failure keep
            // their new values.
            _notificationService.ShowError(ex);
        }
    }

    private async Task OnCustomFieldAdd()
    {
        // Prompts for a name and ignores a cancelled or empty entry, or a name already listed.
        // Otherwise it adds a row for every contact; nothing is stored on a contact until a value
        // is entered in that row.
        try
        {
            var results = await _notificationService.ShowPrompt("New Custom Field", "Custom Field Name", "");

            if (string.IsNullOrEmpty(results))
                return;

            if (CustomFields.Contains(results))
                return;

            CustomFields.Add(results);
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    private async Task OnAccessRuleAdd()
    {
        // Collects the dimensions this contact already has, so the dialog below offers only unused
        // ones. This keeps each dimension at most once per contact through this path.
        try
        {
            var usedDimensionNames = SelectedContact.GetAccessRules().Select(x => x.Dimension).ToList();

            var adaptivePluginServiceProvider =
                _pluginServiceProviderHost.GetPluginServiceProvider<AdaptiveServiceProvider>();
            // Reads the dimension list from the AdaptiveServiceProvider's metadata. The dialog
            // offers those names minus the used ones, sorted alphabetically.
            var results = await adaptivePluginServiceProvider.GetAdaptiveMetadata();

            var selectDim = await _dialogService
                .Show<SelectItemDialog>("Select a Workday Adaptive Dimension", new DialogParameters
                {
                    { "Text", "Dimension" },
                    {
                        "Items",
                        results.GetDimensions().Select(x => x.Name).Except(usedDimensionNames).OrderBy(x => x).ToList()
                    }
                },
                new DialogOptions
                {
                    MaxWidth = MaxWidth.Small,
                    Position = DialogPosition.Center,
                    CloseOnEscapeKey = true
                }).GetReturnValueAsync<string>();

            // An empty return value means the dialog was closed without a choice.
            if (string.IsNullOrEmpty(selectDim))
                return;

            await SelectedContact.AddAccessRule(selectDim);

            StateHasChanged();
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    private async Task OnAccessRuleEdit(SaveAdaptiveAccessRule accessRule)
    {
        // Opens the rule editor with the existing rule. A null return value means it was
        // cancelled, and only a returned rule is passed to UpdateAccessRule.
        var dialog = _dialogService.Show<AccessRulesDialog>(
            $"Edit Access Rules '{accessRule.Dimension}'",
            new DialogParameters
            {
                { "AccessRule", accessRule }
            },
            new DialogOptions
            {
                MaxWidth = MaxWidth.Small,
                Position = DialogPosition.Center,
                CloseOnEscapeKey = true
            });

        var results = await dialog.GetReturnValueAsync<SaveAdaptiveAccessRule>();

        if (results == null)
            return;

        await SelectedContact.UpdateAccessRule(results);

        StateHasChanged();
    }

    private async Task OnAccessRuleDelete(SaveAdaptiveAccessRule accessRule)
    {
        // Deletes by Dimension, which identifies the rule because OnAccessRuleAdd never offers a
        // dimension the contact already uses.
        var confirmResults = await _notificationService.ShowConfirm("Delete Access Rule",
            $"Are you sure you want to delete the access rules for '{accessRule.Dimension}'?");

        if (!confirmResults)
            return;

        await SelectedContact.DeleteAccessRule(accessRule.Dimension);

        StateHasChanged();
    }

    //CONTACT...
    private async Task CreateNewContact()
    {
        // Prompts for a name, records an audit entry and then creates the contact. The tree is not
        // rebuilt here, unlike in DeleteRecipient; the new row appears only when UpdateContacts
        // runs again, for example through OnContactsUpdated.
        try
        {
            var name = await _notificationService.ShowPrompt("New Contact", "New Contact Name", "");

            if (string.IsNullOrEmpty(name))
                return;

            await _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.ConfigureContacts,
                AuditUserSessionTypeEnum.Create, $"{name}", $"The contact '{name}' was created");

            _contactService.Create(name);
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    private async Task DeleteRecipient()
    {
        // After confirmation, records the audit entry while SelectedContact is still set, then
        // deletes the contact and refreshes the tree.
        try
        {
            if (SelectedContact == null)
                return;

            var confirmResults =
                await _notificationService.ShowConfirm("Delete Contact",
                    $"Are you sure you want to delete '{SelectedContact.Name}'?");

            if (!confirmResults)
                return;

            await _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.ConfigureContacts,
                AuditUserSessionTypeEnum.Delete, $"{SelectedContact.Name}",
                $"The contact '{SelectedContact.Name}' was deleted");

            _contactService.DeleteContact(SelectedContact.Id);

            // Clearing the selection first lets UpdateContacts fall back to the first remaining
            // row. For example, deleting B from A, B, C leaves A selected.
            SelectedTreeItems = new List<TreeRecipientViewModel>();

            UpdateContacts(true);
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    //TAGS...

    private async Task OnAddTag()
    {
        try
        {
            // Adds the tag only to the options list; it is attached to a contact once the user
            // picks it in the multiselect.
            var results = await _notificationService.ShowPrompt("New Tag", "Tag Name", "");

            if (string.IsNullOrEmpty(results))
                return;

            if (AllTags.Contains(results))
                return;

            AllTags.Add(results);
            AllTags = AllTags.ToList(); //reassign so that the UI refreshes
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    //IMPORT/EXPORT

    private void ExportContacts()
    {
        try
        {
            // The service builds the spreadsheet into a stream. Its bytes are handed to
            // FileExporter with the xlsx MIME type and the download name contacts.xlsx.
            var ms = _contactService.ContactsExport(_distributorRepositoryService);

            byte[] bytes = ms.ToArray();

            FileExporter.Save(JsRuntime, bytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "contacts.xlsx");
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    private async Task ImportContacts(InputFileChangeEventArgs obj)
    {
        // Copies the uploaded file into memory, then passes that stream and the distributor
        // repository to the contact service for import.
        try
        {
            var ms = new MemoryStream();

            // The argument raises OpenReadStream's size cap from its default of 512,000 bytes to
            // 200,000,000 bytes. A larger file makes reading throw, and the catch reports that to
            // the user.
            await using (var readStream = obj.File.OpenReadStream(200000000))
            {
                int bytesRead = 0, totalRead = 0;
                // Reads in 10,240-byte chunks until ReadAsync returns 0, writing only the bytes
                // actually read. For example, a 25,000-byte file arrives as 10,240, 10,240 and
                // 4,520 bytes.
                byte[] buffer = new byte[10 * 1024];

                while ((bytesRead = await readStream.ReadAsync(buffer)) != 0)
                {
                    totalRead += bytesRead;
                    await ms.WriteAsync(buffer, 0, bytesRead);
                }

                _contactService.ContactsImport(ms, _distributorRepositoryService);
            }
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    public void Dispose()
    {
        // Removes the same handler added in OnInitialized, so the repository stops calling into
        // this component once it is disposed.
        _contactRepositoryService.OnContactsUpdated -= OnDatabaseRepositoryServiceOnOnContactsUpdated;
    }

    private async Task OnCustomFieldRemove(string customField)
    {
        // Asks for confirmation, then removes the field through the selected contact. CustomFields
        // is not changed here, so the list only shrinks when UpdateContacts rebuilds it.
        try
        {
            var confirmResults = await _notificationService.ShowConfirm("Delete Custom Field",
                $"Are you sure you want to delete the custom field '{customField}'? NOTE: This will delete the field and values for all contacts!");

            if (!confirmResults)
                return;

            SelectedContact.RemoveCustomField(customField);
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    private async Task OnUnlock()
    {
        try
        {
            // After confirmation, finds the login account whose NormalizedEmail matches the
            // contact's Email, lower-casing both sides. If no account matches, it throws, and the
            // catch below shows that message.
            var confirmResults =
                await _notificationService.ShowConfirm("Unlock Account",
                    $"Are you sure you want to unlock the account for '{SelectedContact.Name}'?");

            if (!confirmResults)
                return;

            var account = _authenticationRepositoryService.GetAccounts()
                .FirstOrDefault(x => x.NormalizedEmail.ToLower() == SelectedContact.Email.ToLower());

            if (account == null)
                throw new Exception($"Account not found for email address '{SelectedContact.Email}'");

            // Unlocks by the account's Id, not by email.
            _authenticationRepositoryService.UnlockAccount(account.Id);
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    private async Task OnResetPassword()
    {
        try
        {
            // Uses the same confirmation and case-insensitive email lookup as OnUnlock, then
            // resets the password of the matched account by Id.
            var confirmResults =
                await _notificationService.ShowConfirm("Reset Password",
                    $"Are you sure you want to reset the password for '{SelectedContact.Name}'?");

            if (!confirmResults)
                return;

            var account = _authenticationRepositoryService.GetAccounts()
                .FirstOrDefault(x => x.NormalizedEmail.ToLower() == SelectedContact.Email.ToLower());

            if (account == null)
                throw new Exception($"Account not found for email address '{SelectedContact.Email}'");

            _authenticationRepositoryService.ResetPassword(account.Id);
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }
}
