/*
 * Renders the advanced email distribution settings as a property list with one "Message Limits"
 * category. That category holds two rows: the maximum message size in megabytes, and a throttle
 * read as "N messages per M seconds". Each numeric box reads its value from DistributorSettings
 * and writes edits straight back into it, so the settings object is the only state shared with the
 * caller.
 */
using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;
using ElneNia.Utils;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.Plugin.Office365.Distribution.Email.UI;


public class EmailAdvancedView : ComponentBase
{
  /// <summary>
  /// Must be set before the first render, since every box dereferences it to read its current
  /// value.
  /// </summary>
  [Parameter]
  public EmailDistributorSettings DistributorSettings { get; set; }

  /// <summary>
  /// The sequence numbers are fixed literals, so Blazor's diff can match frames between renders and
  /// update them in place rather than rebuilding them.
  /// </summary>
  protected override void BuildRenderTree(RenderTreeBuilder builder)
  {
    builder.OpenComponent<PropertyList>(0);
    builder.AddAttribute(1, "ChildContent", (RenderFragment)(listBuilder =>
    {
      listBuilder.OpenComponent<Category>(2);
      listBuilder.AddComponentParameter(3, "Title", "Message Limits");
      listBuilder.AddAttribute(4, "ChildContent", (RenderFragment)(categoryBuilder =>
      {
        categoryBuilder.OpenComponent<Row>(5);
        categoryBuilder.AddComponentParameter(6, "Title", "Max Message Size");
        categoryBuilder.AddAttribute(7, "ChildContent", (RenderFragment)(rowBuilder =>
        {
          rowBuilder.OpenComponent<TelerikNumericTextBox<int>>(8);
          // A minimum of 0 stops the box from producing negative sizes.
          rowBuilder.AddComponentParameter(9, "Min", 0);
          rowBuilder.AddComponentParameter(10, "Width", "100px");
          rowBuilder.AddComponentParameter(11, "Value", DistributorSettings.MaxMessageSize);
          // There is no separate save step: each new value from the box is assigned to the setting
          // at once.
          rowBuilder.AddComponentParameter(12, "ValueChanged",
            EventCallback.Factory.Create<int>(this, value => DistributorSettings.MaxMessageSize = value));
          // The expression names the bound property, so form validation can attach messages to
          // this field.
          rowBuilder.AddComponentParameter(13, "ValueExpression",
            (Expression<Func<int>>)(() => DistributorSettings.MaxMessageSize));
          rowBuilder.CloseComponent();
          // This whitespace only keeps the box and label spaced as they would be in written
          // markup.
          rowBuilder.AddMarkupContent(14, "\r\n            ");
          rowBuilder.AddMarkupContent(15, "<label>mb.</label>");
        }));
        categoryBuilder.CloseComponent();
        categoryBuilder.AddMarkupContent(16, "\r\n        ");
        // This row has no Title. Its two boxes read together as one throttle rule, for example 10
        // messages per 60 seconds.
        categoryBuilder.OpenComponent<Row>(17);
        categoryBuilder.AddAttribute(18, "ChildContent", (RenderFragment)(rowBuilder =>
        {
          rowBuilder.OpenComponent<TelerikNumericTextBox<int>>(19);
          rowBuilder.AddComponentParameter(20, "Min", 0);
          // The Id matches the for attribute of the label that follows, so clicking "messages per"
          // focuses this box.
          rowBuilder.AddComponentParameter(21, "Id", "emailmsgthrottlecount");
          rowBuilder.AddComponentParameter(22, "Width", "100px");
          rowBuilder.AddComponentParameter(23, "Value", DistributorSettings.MessageThrottleCount);
          rowBuilder.AddComponentParameter(24, "ValueChanged",
            EventCallback.Factory.Create<int>(this, value => DistributorSettings.MessageThrottleCount = value));
          rowBuilder.AddComponentParameter(25, "ValueExpression",
            (Expression<Func<int>>)(() => DistributorSettings.MessageThrottleCount));
          rowBuilder.CloseComponent();
          rowBuilder.AddMarkupContent(26, "\r\n            ");
          rowBuilder.AddMarkupContent(27, "<label for=\"emailmsgthrottlecount\">messages per</label>\r\n            ");
          rowBuilder.OpenComponent<TelerikNumericTextBox<int>>(28);
          rowBuilder.AddComponentParameter(29, "Min", 0);
          // The Id pairs with the "seconds." label in the same way.
          rowBuilder.AddComponentParameter(30, "Id", "emailmsgthrottleseconds");
          rowBuilder.AddComponentParameter(31, "Width", "100px");
          rowBuilder.AddComponentParameter(32, "Value", DistributorSettings.MessageThrottleSeconds);
          rowBuilder.AddComponentParameter(33, "ValueChanged",
            EventCallback.Factory.Create<int>(this, value => DistributorSettings.MessageThrottleSeconds = value));
          rowBuilder.AddComponentParameter(34, "ValueExpression",
            (Expression<Func<int>>)(() => DistributorSettings.MessageThrottleSeconds));
          rowBuilder.CloseComponent();
          rowBuilder.AddMarkupContent(35, "\r\n            ");
          rowBuilder.AddMarkupContent(36, "<label for=\"emailmsgthrottleseconds\">seconds.</label>");
        }));
        categoryBuilder.CloseComponent();
      }));
      listBuilder.CloseComponent();
    }));
    builder.CloseComponent();
  }
}
