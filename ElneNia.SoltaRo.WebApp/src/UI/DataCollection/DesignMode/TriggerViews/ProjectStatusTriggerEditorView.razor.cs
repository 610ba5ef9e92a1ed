/*
 * Edits which project status changes fire a project status trigger, with one checkbox per status
 * inside an Error component and a titled row. The three bool properties are views over
 * TriggerModel.StatusChangeTypes: each getter asks HasStatus whether its enum value is in the
 * list, and each setter calls UpdateStatus, so the list is the only state. BuildRenderTree calls
 * AddStatusCheckbox once per property, passing the current value and a lambda that routes each
 * checkbox change back through the setter.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ProjectStatusTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;
using ElneNia.SoltaRo.Web.Common.UI;
using ElneNia.SoltaRo.Web.Common.UI.Controls;
using ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.DesignMode.TriggerViews;

public class ProjectStatusTriggerEditorView : ComponentBase
{
    #region Properties

    [Parameter]
    public ProjectStatusTriggerSaveModel TriggerModel { get; set; }

    [Parameter]
    public DataCollectionProjectModelRw CollectionProject { get; set; }

    public bool ProjectStarted
    {
        get => HasStatus(ProjectStatusTypeEnum.ProjectStarted);
        set => UpdateStatus(value, ProjectStatusTypeEnum.ProjectStarted);
    }

    public bool ProjectPaused
    {
        get => HasStatus(ProjectStatusTypeEnum.ProjectPaused);
        set => UpdateStatus(value, ProjectStatusTypeEnum.ProjectPaused);
    }

    public bool ProjectStopped
    {
        get => HasStatus(ProjectStatusTypeEnum.ProjectStopped);
        set => UpdateStatus(value, ProjectStatusTypeEnum.ProjectStopped);
    }

    #endregion

    #region Methods

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Error>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(error =>
        {
            error.OpenComponent<Row>(2);
            error.AddComponentParameter(3, "Title", "Status Changes");
            error.AddAttribute(4, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenElement(5, "div");
                row.AddAttribute(6, "class", "form-status-change-trigger-editor-checkboxlist");
                AddStatusCheckbox(row, 7, ProjectStarted, value => ProjectStarted = value, "Project is Started");
                AddStatusCheckbox(row, 13, ProjectPaused, value => ProjectPaused = value, "Project is Paused");
                AddStatusCheckbox(row, 19, ProjectStopped, value => ProjectStopped = value, "Project is Stopped");
                row.CloseElement();
            }));
            error.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Each call uses five sequence numbers, from sequence to sequence + 4. The starts 7, 13 and 19
    /// therefore give the ranges 7–11, 13–17 and 19–23, which do not overlap, and a further
    /// checkbox would need a start of 25 or more.
    /// </summary>
    private void AddStatusCheckbox(RenderTreeBuilder builder, int sequence, bool value, Action<bool> setValue, string label)
    {
        builder.OpenComponent<CheckboxWithLabel>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", value);
        builder.AddComponentParameter(sequence + 2, "ValueChanged", EventCallback.Factory.Create<bool>(this, setValue));
        builder.AddAttribute(sequence + 3, "ChildContent", (RenderFragment)(content => content.AddContent(sequence + 4, label)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Every match is removed before adding, which keeps each status in the list at most once.
    /// Starting from [ProjectPaused], setting ProjectStarted to true gives [ProjectPaused,
    /// ProjectStarted], and setting it to true again still leaves one entry. Setting ProjectPaused
    /// to false then leaves [ProjectStarted].
    /// </summary>
    private void UpdateStatus(bool add, ProjectStatusTypeEnum status)
    {
        TriggerModel.StatusChangeTypes.RemoveAll(x => x == status);
        if (add)
        {
            TriggerModel.StatusChangeTypes.Add(status);
        }
    }

    /// <summary>
    /// StatusChangeTypes must be non-null before the first render, because every getter reaches
    /// this call.
    /// </summary>
    private bool HasStatus(ProjectStatusTypeEnum status)
    {
        return TriggerModel.StatusChangeTypes.Contains(status);
    }

    #endregion
}
