/*
 * Lets the user build a notification action for a data-collection project, choosing who receives
 * it and over which channels. OnInitialized creates an empty NotificationAction, and the rendered
 * controls edit that object in place: the Audience multi-select replaces its RecipientFilters,
 * each tab header checkbox adds or removes a distributor ID in DestinationTypes, and each tab's
 * editor works on that distributor's storage bag from DistributorMetadata. Tabs appear only for
 * the Email, Slack and Teams distributors whose repository settings are enabled, and this is
 * checked on every render. PillMode is shared between VariablesView, which can change it, and the
 * Email editor. CollectionProject and JobEditItem must be set before the first render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.Notification;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Teams;
using ElneNia.SoltaRo.Plugin.Native.Distribution.Slack;
using ElneNia.SoltaRo.Web.Common.UI.Controls;
using ElneNia.SoltaRo.WebApp.Services.Editing;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Distribution;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Distribution.DistributionEditors;
using Telerik.Blazor.Components;
using System.Collections.Generic;
using ErrorView = ElneNia.SoltaRo.Web.Common.UI.Error;
using PropertyListView = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.PropertyList;
using PropertyCategory = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Category;
using PropertyRow = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Row;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.RunMode
{
    public class SendNotificationDialog : ComponentBase
    {

        [Parameter]
        public JobEditItem JobEditItem { get; set; }

        [Parameter]
        public DataCollectionProjectModelRw CollectionProject { get; set; }

        [Parameter]
        public AutomationTaskModel AutomationTask { get; set; }

        [Inject]
        private IDistributorRepositoryService _distributorRepositoryService { get; set; }


        /// <summary>
        /// Created fresh in OnInitialized and never loaded from the parameters, so every dialog
        /// instance starts with an empty action that the controls below mutate.
        /// </summary>
        public NotificationAction NotificationAction { get; set; } 
        /// <summary>
        /// Starts true; VariablesView flips it through PillModeChanged, and the new value flows
        /// back down to VariablesView and the Email editor on the next render.
        /// </summary>
        public bool PillMode { get; set; } = true;

        protected override void OnInitialized()
        {
      
            NotificationAction = new NotificationAction();
            base.OnInitialized();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ErrorView>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(2, "div");
                content.AddAttribute(3, "class", "notification-container");
                content.OpenComponent<ComponentSection>(4);
                content.AddComponentParameter(5, "Title", "Notification");
                content.AddAttribute(6, "ChildContent", (RenderFragment)BuildNotificationSection);
                content.CloseComponent();
                content.AddMarkupContent(67, "\n");
                content.OpenComponent<VariablesView>(68);
                // The same DistributionJob is passed as Job to the Email editor, and the same
                // PillCacheKey is used as DistributionViewKey by this view and by every
                // distributor editor.
                content.AddComponentParameter(69, "Job", CollectionProject.DistributionJob);
                content.AddComponentParameter(70, "IsDataCollection", true);
                content.AddComponentParameter(71, "DistributionViewKey", JobEditItem.PillCacheKey);
                content.AddComponentParameter(72, "PillMode", PillMode);
                // The callback is bound to this component, so after PillMode is set the component
                // re-renders and passes the new value to its children.
                content.AddComponentParameter(73, "PillModeChanged", EventCallback.Factory.Create<bool>(this, value => PillMode = value));
                content.CloseComponent();
                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        private void BuildNotificationSection(RenderTreeBuilder section)
        {
            section.OpenComponent<PropertyListView>(7);
            section.AddAttribute(8, "ChildContent", (RenderFragment)(list =>
            {
                list.OpenComponent<PropertyCategory>(9);
                list.AddAttribute(10, "ChildContent", (RenderFragment)(category =>
                {
                    category.OpenComponent<PropertyRow>(11);
                    category.AddComponentParameter(12, "Title", "Audience");
                    category.AddAttribute(13, "ChildContent", (RenderFragment)(row =>
                    {
                        row.OpenComponent<MultiSelectEnum<MessageFilterTypeEnum>>(14);
                        row.AddComponentParameter(15, "IgnoreNone", true);
                        row.AddComponentParameter(16, "PlaceHolderText", "Group Filters");
                        row.AddComponentParameter(17, "SelectedItems", NotificationAction.RecipientFilters);
                        // Replaces the whole list reference rather than editing the existing list.
                        row.AddComponentParameter(18, "SelectedItemsChanged", EventCallback.Factory.Create<List<MessageFilterTypeEnum>>(this, value => NotificationAction.RecipientFilters = value));
                        row.CloseComponent();
                    }));
                    category.CloseComponent();
                    category.AddMarkupContent(19, "\n");
                    category.OpenComponent<TelerikTabStrip>(20);
                    // Keeps every tab's content rendered while another tab is selected, so editors
                    // in hidden tabs keep their state when the user switches tabs.
                    category.AddComponentParameter(21, "PersistTabContent", true);
                    category.AddAttribute(22, "ChildContent", (RenderFragment)BuildDistributorTabs);
                    category.CloseComponent();
                }));
                list.CloseComponent();
            }));
            section.CloseComponent();
        }

        /// <summary>
        /// Three independent blocks, one per distributor, each guarded by its Enabled setting; with
        /// none enabled the tab strip is empty, and the order of the blocks sets the tab order.
        /// </summary>
        private void BuildDistributorTabs(RenderTreeBuilder tabs)
        {
            if (_distributorRepositoryService.GetDistributorSettings(EmailDistributor.DistributorID).Enabled)
            {
                tabs.OpenComponent<TabStripTab>(23);
                // The header is a separate fragment that numbers its own frames from 0, which is
                // why this block's content continues at 30.
                tabs.AddAttribute(24, "HeaderTemplate", BuildTabHeader(EmailDistributor.DistributorID, EmailDistributor.DistributorName));
                tabs.AddAttribute(30, "Content", (RenderFragment)(content =>
                {
                    content.OpenComponent<PropertyListView>(31);
                    content.AddAttribute(32, "ChildContent", (RenderFragment)(list =>
                    {
                        list.OpenComponent<EmailEditor>(33);
                        list.AddComponentParameter(34, "IsDataCollection", true);
                        list.AddComponentParameter(35, "Job", CollectionProject.DistributionJob);
                        // Each editor gets the storage bag for its own distributor ID, so settings
                        // entered in one tab do not mix with another; only the Email editor also
                        // receives the Job and PillMode.
                        list.AddComponentParameter(36, "StorageBag", NotificationAction.DistributorMetadata.GetStorageBag(EmailDistributor.DistributorID));
                        list.AddComponentParameter(37, "DistributionViewKey", JobEditItem.PillCacheKey);
                        list.AddComponentParameter(38, "PillMode", PillMode);
                        list.CloseComponent();
                    }));
                    content.CloseComponent();
                }));
                tabs.CloseComponent();
            }

            if (_distributorRepositoryService.GetDistributorSettings(SlackDistributor.DistributorID).Enabled)
            {
                tabs.OpenComponent<TabStripTab>(39);
                tabs.AddAttribute(40, "HeaderTemplate", BuildTabHeader(SlackDistributor.DistributorID, SlackDistributor.DistributorName));
                tabs.AddAttribute(46, "Content", (RenderFragment)(content =>
                {
                    content.OpenComponent<PropertyListView>(47);
                    content.AddAttribute(48, "ChildContent", (RenderFragment)(list =>
                    {
                        list.OpenComponent<SlackEditor>(49);
                        list.AddComponentParameter(50, "IsDataCollection", true);
                        list.AddComponentParameter(51, "StorageBag", NotificationAction.DistributorMetadata.GetStorageBag(SlackDistributor.DistributorID));
                        list.AddComponentParameter(52, "DistributionViewKey", JobEditItem.PillCacheKey);
                        list.CloseComponent();
                    }));
                    content.CloseComponent();
                }));
                tabs.CloseComponent();
            }

            if (_distributorRepositoryService.GetDistributorSettings(TeamsDistributor.DistributorID).Enabled)
            {
                tabs.OpenComponent<TabStripTab>(53);
                tabs.AddAttribute(54, "HeaderTemplate", BuildTabHeader(TeamsDistributor.DistributorID, TeamsDistributor.DistributorName));
                tabs.AddAttribute(60, "Content", (RenderFragment)(content =>
                {
                    content.OpenComponent<PropertyListView>(61);
                    content.AddAttribute(62, "ChildContent", (RenderFragment)(list =>
                    {
                        list.OpenComponent<TeamsEditor>(63);
                        list.AddComponentParameter(64, "IsDataCollection", true);
                        list.AddComponentParameter(65, "StorageBag", NotificationAction.DistributorMetadata.GetStorageBag(TeamsDistributor.DistributorID));
                        list.AddComponentParameter(66, "DistributionViewKey", JobEditItem.PillCacheKey);
                        list.CloseComponent();
                    }));
                    content.CloseComponent();
                }));
                tabs.CloseComponent();
            }
        }

        /// <summary>
        /// The returned fragment captures distributorID, so each tab's checkbox reads and writes
        /// only its own entry; the checked state is recomputed from DestinationTypes each time the
        /// header renders.
        /// </summary>
        private RenderFragment BuildTabHeader(string distributorID, string distributorName) => header =>
        {
            header.OpenComponent<CheckboxWithLabel>(0);
            header.AddComponentParameter(1, "Value", HasDistributor(distributorID));
            header.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => SetDistributor(distributorID, value)));
            header.CloseComponent();
            header.AddMarkupContent(3, "\n");
            header.AddContent(4, distributorName);
        };

        private bool HasDistributor(string distributorID)
        {
            return NotificationAction.DestinationTypes.Contains(distributorID);
        }

        /// <summary>
        /// The guards make toggling idempotent: starting empty, checking Email gives [Email],
        /// checking it again leaves [Email], unchecking gives [] and unchecking again changes
        /// nothing, so IDs never duplicate and a missing one is never removed.
        /// </summary>
        private void SetDistributor(string distributorID, bool value)
        {
            switch(value)
            {
                case true when (!HasDistributor(distributorID)):
                    NotificationAction.DestinationTypes.Add(distributorID);
                    break;
                case false when (HasDistributor(distributorID)):
                    NotificationAction.DestinationTypes.Remove(distributorID);
                    break;
            }
        }
    }
}
