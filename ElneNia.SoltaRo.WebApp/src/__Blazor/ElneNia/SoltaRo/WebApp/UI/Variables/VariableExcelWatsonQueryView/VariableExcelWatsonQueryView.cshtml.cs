/*
 * Provides render helpers for the view in this namespace: two drop-down lists, a filterable combo
 * box and a numeric text box from Telerik. Each method writes one component frame onto the
 * supplied RenderTreeBuilder, adding the arguments as named parameters under the caller's sequence
 * numbers before closing the frame. Generic type parameters let C# deduce item and value types
 * from the arguments. A call site must keep its sequence numbers fixed across renders for diffing
 * to line up.
 */
namespace __Blazor.ElneNia.SoltaRo.WebApp.UI.Variables.VariableExcelWatsonQueryView
{
    #line default
    using global::System;
    using static global::ElneNia.SoltaRo.WebApp.UI.Common;
    using global::ElneNia.SoltaRo.BusinessLayer;
    using static global::ElneNia.SoltaRo.BusinessLayer.Common;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore;
    using global::Microsoft.AspNetCore.Components;
    using global::Microsoft.AspNetCore.Components.Authorization;
    using global::Microsoft.AspNetCore.Components.Forms;
    using global::Microsoft.AspNetCore.Components.Rendering;
    using global::Microsoft.AspNetCore.Components.Routing;
    using global::Microsoft.AspNetCore.Components.Web;
    using global::Microsoft.AspNetCore.Components.Web.Virtualization;
    using global::Microsoft.AspNetCore.Components.WebAssembly.Http;
    using global::Microsoft.JSInterop;
    using global::ElneNia.SoltaRo.Plugin.Common.Data.Entities;
    using global::Blazored.LocalStorage;
    using global::MudBlazor;
    using global::Telerik.Blazor;
    using global::Telerik.Blazor.Components;
    using global::ElneNia.SoltaRo.BusinessLayer.V4.DataModel;
    using global::ElneNia.SoltaRo.BusinessLayer.V4.Variables;
    #line hidden
    #pragma warning disable 0414

    /// <summary>
    /// Stateless helpers, one per component use. The two drop-down methods are interchangeable in
    /// signature, but each stays bound to its own call site.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// Builds a TelerikDropDownList&lt;TItem, TValue&gt; over the items in __arg0, with __arg3
        /// and __arg4 naming the text and value members. As an example, items whose value member is
        /// a string make TValue string, so __arg6 is a string and __arg8 an expression like ()
        /// =&gt; selected.
        /// </summary>
        public static void CreateTelerikDropDownList_0<TItem, TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Collections.Generic.IEnumerable<TItem> __arg0, int __seq1, global::Microsoft.AspNetCore.Components.EventCallback<object> __arg1, int __seq2, global::System.String __arg2, int __seq3, global::System.String __arg3, int __seq4, global::System.String __arg4, int __seq5, global::System.String __arg5, int __seq6, TValue __arg6, int __seq7, global::Microsoft.AspNetCore.Components.EventCallback<TValue> __arg7, int __seq8, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> __arg8)
        {
            // Everything added up to CloseComponent becomes a parameter of this drop-down.
            __builder.OpenComponent<Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>>(seq);
            __builder.AddComponentParameter(__seq0, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.Data), (object)(__arg0));
            // OnChange delivers the value as object, so a handler must cast it back to TValue.
            __builder.AddComponentParameter(__seq1, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.OnChange), (object)(__arg1));
            __builder.AddComponentParameter(__seq2, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.DefaultText), (object)(__arg2));
            __builder.AddComponentParameter(__seq3, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.TextField), (object)(__arg3));
            __builder.AddComponentParameter(__seq4, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.ValueField), (object)(__arg4));
            __builder.AddComponentParameter(__seq5, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.Width), (object)(__arg5));
            // Value, ValueChanged and ValueExpression are passed together so edits flow back to
            // the bound member, and the expression tells the component which member that is.
            __builder.AddComponentParameter(__seq6, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.Value), (object)(__arg6));
            __builder.AddComponentParameter(__seq7, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.ValueChanged), (object)(__arg7));
            __builder.AddComponentParameter(__seq8, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.ValueExpression), (object)(__arg8));
            __builder.CloseComponent();
        }

        /// <summary>
        /// Same parameter list as CreateTelerikDropDownList_0, for a second drop-down whose
        /// DefaultText (__arg2) is shown until an item is picked.
        /// </summary>
        public static void CreateTelerikDropDownList_1<TItem, TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Collections.Generic.IEnumerable<TItem> __arg0, int __seq1, global::Microsoft.AspNetCore.Components.EventCallback<object> __arg1, int __seq2, global::System.String __arg2, int __seq3, global::System.String __arg3, int __seq4, global::System.String __arg4, int __seq5, global::System.String __arg5, int __seq6, TValue __arg6, int __seq7, global::Microsoft.AspNetCore.Components.EventCallback<TValue> __arg7, int __seq8, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> __arg8)
        {
            __builder.OpenComponent<Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>>(seq);
            __builder.AddComponentParameter(__seq0, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.Data), (object)(__arg0));
            __builder.AddComponentParameter(__seq1, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.OnChange), (object)(__arg1));
            __builder.AddComponentParameter(__seq2, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.DefaultText), (object)(__arg2));
            __builder.AddComponentParameter(__seq3, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.TextField), (object)(__arg3));
            __builder.AddComponentParameter(__seq4, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.ValueField), (object)(__arg4));
            __builder.AddComponentParameter(__seq5, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.Width), (object)(__arg5));
            __builder.AddComponentParameter(__seq6, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.Value), (object)(__arg6));
            __builder.AddComponentParameter(__seq7, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.ValueChanged), (object)(__arg7));
            __builder.AddComponentParameter(__seq8, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.ValueExpression), (object)(__arg8));
            __builder.CloseComponent();
        }

        /// <summary>
        /// Builds a TelerikComboBox&lt;TItem, TValue&gt; with typing-based filtering. Filterable
        /// (__arg2) enables it, and DebounceDelay (__arg1) sets the wait in milliseconds after
        /// typing stops before filtering. A delay of 0 filters on each keystroke. AllowCustom
        /// (__arg3) and ClearButton (__arg4) allow free text and a clear control.
        /// </summary>
        public static void CreateTelerikComboBox_2<TItem, TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Collections.Generic.IEnumerable<TItem> __arg0, int __seq1, global::System.Int32 __arg1, int __seq2, global::System.Boolean __arg2, int __seq3, global::System.Boolean __arg3, int __seq4, global::System.Boolean __arg4, int __seq5, global::System.String __arg5, int __seq6, global::System.String __arg6, int __seq7, TValue __arg7, int __seq8, global::Microsoft.AspNetCore.Components.EventCallback<TValue> __arg8, int __seq9, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> __arg9)
        {
            __builder.OpenComponent<Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>>(seq);
            __builder.AddComponentParameter(__seq0, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Data), (object)(__arg0));
            __builder.AddComponentParameter(__seq1, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.DebounceDelay), (object)(__arg1));
            __builder.AddComponentParameter(__seq2, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Filterable), (object)(__arg2));
            __builder.AddComponentParameter(__seq3, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.AllowCustom), (object)(__arg3));
            __builder.AddComponentParameter(__seq4, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.ClearButton), (object)(__arg4));
            __builder.AddComponentParameter(__seq5, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.FillMode), (object)(__arg5));
            __builder.AddComponentParameter(__seq6, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Width), (object)(__arg6));
            __builder.AddComponentParameter(__seq7, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Value), (object)(__arg7));
            __builder.AddComponentParameter(__seq8, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.ValueChanged), (object)(__arg8));
            __builder.AddComponentParameter(__seq9, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.ValueExpression), (object)(__arg9));
            __builder.CloseComponent();
        }

        /// <summary>
        /// Builds a TelerikNumericTextBox&lt;T&gt; with only a lower bound. Min (__arg0) is set but
        /// no Max, so with Min 0 any value from 0 upward is accepted. Because Min and Value are
        /// both typed T, the inferred T must suit both.
        /// </summary>
        public static void CreateTelerikNumericTextBox_3<T>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, T __arg0, int __seq1, T __arg1, int __seq2, global::Microsoft.AspNetCore.Components.EventCallback<T> __arg2, int __seq3, global::System.Linq.Expressions.Expression<global::System.Func<T>> __arg3)
        {
            __builder.OpenComponent<Telerik.Blazor.Components.TelerikNumericTextBox<T>>(seq);
            // Min comes first here, and Value is __arg1 rather than __arg2 as in helpers that also
            // pass a Max.
            __builder.AddComponentParameter(__seq0, nameof(Telerik.Blazor.Components.TelerikNumericTextBox<T>.Min), (object)(__arg0));
            __builder.AddComponentParameter(__seq1, nameof(Telerik.Blazor.Components.TelerikNumericTextBox<T>.Value), (object)(__arg1));
            __builder.AddComponentParameter(__seq2, nameof(Telerik.Blazor.Components.TelerikNumericTextBox<T>.ValueChanged), (object)(__arg2));
            __builder.AddComponentParameter(__seq3, nameof(Telerik.Blazor.Components.TelerikNumericTextBox<T>.ValueExpression), (object)(__arg3));
            // Ends the numeric text box frame.
            __builder.CloseComponent();
        }
    }
    #pragma warning restore 1591
}
