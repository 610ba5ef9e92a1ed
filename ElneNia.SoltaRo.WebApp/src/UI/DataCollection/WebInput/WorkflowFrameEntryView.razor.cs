/*
 * Renders one frame of a workflow history as a chat-style bubble with sender, action badge,
 * comment and date, using the strings FrameViewModel has already prepared. How its frame number
 * compares with the frame number chosen in ViewOptions adds CSS classes that mark it as displayed,
 * not displayed or last displayed. In selection mode it also draws a clickable selector that calls
 * OnSelectFrame, and the parent is left to change the chosen frame.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.WebApp.UI.DataCollection.WebInput.Model;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.WebInput;

public class WorkflowFrameEntryView : ComponentBase
{
    [Parameter] public FrameViewModel FrameView { get; set; }
    [Parameter] public ContributionViewOptions ViewOptions { get; set; }
    [Parameter] public bool SelectionMode { get; set; }
    /// <summary>
    /// Invoked with a null-conditional call, so selection mode renders without a handler; it takes
    /// no argument, so the parent must capture which frame it belongs to.
    /// </summary>
    [Parameter] public Action OnSelectFrame { get; set; }

    /// <summary>
    /// Comparisons with a null FrameNumber are false, so none of these three apply then. With
    /// FrameNumber 3, frame 2 is displayed, frame 3 is displayed and last displayed, and frame 4 is
    /// not displayed.
    /// </summary>
    public bool IsFrameDisplayed => ViewOptions != null && ViewOptions.FrameNumber >= FrameView.FrameNumber;
    public bool IsFrameNotDisplayed => ViewOptions != null && ViewOptions.FrameNumber < FrameView.FrameNumber;
    public bool IsFrameLastDisplayed => ViewOptions != null && ViewOptions.FrameNumber == FrameView.FrameNumber;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Inactive states add empty strings, which leave extra spaces in the class list that
        // browsers ignore.
        builder.AddAttribute(1, "class", "frame-entry-container " + FrameView.FrameWrapperClass + "  "
                                         + (IsFrameDisplayed ? "frame-selection-displayed" : "") + " "
                                         + (IsFrameNotDisplayed ? "frame-selection-not-displayed" : "") + "  "
                                         + (IsFrameLastDisplayed ? "frame-selection-last-displayed" : ""));

        // The selector and its connecting lines exist only in selection mode.
        if (SelectionMode)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "frame-selection-container");
            builder.AddMarkupContent(4, "<div class=\"frame-selection-line-top\"></div>\r\n            <div class=\"frame-selection-line-bottom\"></div>\r\n            ");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "frame-selection-selector");
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSelectFrame?.Invoke()));
            builder.AddMarkupContent(8, "<i class=\"fa far fa-circle-o\"></i>");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddMarkupContent(9, "<div class=\"frame-bubble-spacer-before\"></div>\r\n    ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "frame-bubble-container");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "frame-bubble");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "frame-title");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "frame-sender");
        // The tooltip joins the role and the email; when no contact was found, the email part
        // after the dash is empty, as in Contributor followed by a bare dash.
        builder.AddAttribute(18, "title", FrameView.FrameSender + " - " + FrameView.FrameContactEmail);
        builder.AddContent(19, FrameView.FrameContactName);
        builder.CloseElement();

        // Hides the badge for Inactive frames and for any status FrameViewModel did not map.
        if (!string.IsNullOrEmpty(FrameView.FrameAction))
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "frame-action " + FrameView.FrameActionClass);
            builder.AddContent(22, FrameView.FrameAction);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(23, "\r\n            ");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "frame-comment");
        builder.AddContent(26, FrameView.FrameComment);
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(27, "\r\n        ");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "frame-date");
        // The full timestamp appears on hover, while the visible text is the relative date.
        builder.AddAttribute(30, "title", FrameView.FrameDateTimeStamp);
        builder.AddContent(31, FrameView.FrameDateHuman);
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(32, "\r\n    <div class=\"frame-bubble-spacer-after\"></div>");
        builder.CloseElement();
    }
}
