/*
 * Renders a MudBlazor dialog for choosing which workflow status change events fire a form status
 * trigger. BuildRenderTree supplies two fragments: BuildDialogContent nests a property list, a
 * category and two rows, the second filled by BuildStatusSelector, and BuildDialogActions adds the
 * only button. Each new selection is written straight into TriggerModel.StatusChangeTypes, so the
 * caller's model has already changed by the time OnOK closes the dialog.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.FormStatusTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;
using ElneNia.SoltaRo.Web.Common.UI.Controls;
using ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.DesignMode.TriggerViews;

public class FormStatusTriggerEditorView : ComponentBase
{
    #region Properties
    /// <summary>
    /// MudBlazor cascades this when the component is shown as a dialog; OnOK needs it, and without
    /// it the button click fails with a null reference.
    /// </summary>
    [CascadingParameter]
    IMudDialogInstance MudDialog { get; set; }

    [Parameter]
    public FormStatusTrigger TriggerModel { get; set; }

    [Parameter]
    public DataCollectionProjectModelRw CollectionProject { get; set; }

    #endregion

    #region Methods

    /// <summary>
    /// Sequence numbers are fixed literals, unique across this class's builder calls, so the
    /// renderer can match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "formstatus-trigger-dialog");
        builder.AddAttribute(2, "DialogContent", (RenderFragment)BuildDialogContent);
        builder.AddAttribute(19, "DialogActions", (RenderFragment)BuildDialogActions);
        builder.CloseComponent();
    }

    private void BuildDialogContent(RenderTreeBuilder content)
    {
        content.OpenComponent<PropertyList>(3);
        content.AddAttribute(4, "ChildContent", (RenderFragment)(list =>
        {
            list.OpenComponent<Category>(5);
            list.AddAttribute(6, "ChildContent", (RenderFragment)(category =>
            {
                category.OpenComponent<Row>(7);
                category.AddAttribute(8, "ChildContent", (RenderFragment)(row => row.AddMarkupContent(9, "Workflow Status Events")));
                category.CloseComponent();

                category.OpenComponent<Row>(11);
                category.AddAttribute(12, "ChildContent", (RenderFragment)BuildStatusSelector);
                category.CloseComponent();
            }));
            list.CloseComponent();
        }));
        content.CloseComponent();
    }

    private void BuildStatusSelector(RenderTreeBuilder selector)
    {
        selector.OpenComponent<MultiSelectEnum<FormStatusChangeTypeEnum>>(13);
        selector.AddComponentParameter(14, "ShowCheckboxList", true);
        selector.AddComponentParameter(15, "IgnoreNone", true);
        selector.AddComponentParameter(16, "PlaceHolderText", "Select one of more Workflow Status Events");
        // Passes the model's own list, so each render shows the current selection.
        selector.AddComponentParameter(17, "SelectedItems", TriggerModel.StatusChangeTypes);
        // Replaces the model's list reference with the one the control reports; this dialog has no
        // other save step.
        selector.AddComponentParameter(18, "SelectedItemsChanged",
            EventCallback.Factory.Create<List<FormStatusChangeTypeEnum>>(this, value => TriggerModel.StatusChangeTypes = value));
        selector.CloseComponent();
    }

    private void BuildDialogActions(RenderTreeBuilder actions)
    {
        actions.OpenComponent<Telerik.Blazor.Components.TelerikButton>(20);
        actions.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOK));
        actions.AddComponentParameter(22, "ButtonType", Telerik.Blazor.ButtonType.Submit);
        actions.AddAttribute(23, "ChildContent", (RenderFragment)(label => label.AddContent(24, "Close")));
        actions.CloseComponent();
    }

    /// <summary>
    /// Places the dialog in the "OK" state.
    /// </summary>
    void OnOK()
    {
        // The result carries only true, because the selection already lives in TriggerModel.
        MudDialog.Close(DialogResult.Ok(true));
    }
    #endregion
}
