/*
 * Provides render helpers for the view in this namespace, with one generic method per Telerik
 * component used there: two drop-down lists, a filterable combo box and two check boxes. Each
 * method opens its component on the given RenderTreeBuilder, attaches the arguments as named
 * parameters with the caller's sequence numbers, and closes the frame. The generic signature lets
 * C# work out the item and value types from the data and bound value. Sequence numbers must stay
 * the same for a call site across renders so the renderer can diff frames correctly.
 */
namespace __Blazor.ElneNia.SoltaRo.WebApp.UI.Variables.VariableExcelValueEditorView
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
    /// Each method is self-contained and stateless. The check box helpers _3 and _4 match each
    /// other exactly, as do the two drop-down helpers.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// Builds a TelerikDropDownList&lt;TItem, TValue&gt; from the items in __arg0, reading the
        /// shown text and the value from the members named by __arg3 and __arg4. TItem comes from
        /// the item list and TValue from __arg6. A list of objects with an int key therefore makes
        /// TValue int and requires an EventCallback&lt;int&gt; for __arg7.
        /// </summary>
        public static void CreateTelerikDropDownList_0<TItem, TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Collections.Generic.IEnumerable<TItem> __arg0, int __seq1, global::Microsoft.AspNetCore.Components.EventCallback<object> __arg1, int __seq2, global::System.String __arg2, int __seq3, global::System.String __arg3, int __seq4, global::System.String __arg4, int __seq5, global::System.String __arg5, int __seq6, TValue __arg6, int __seq7, global::Microsoft.AspNetCore.Components.EventCallback<TValue> __arg7, int __seq8, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> __arg8)
        {
            // Parameters added after this call belong to the drop-down until CloseComponent ends
            // the frame.
            __builder.OpenComponent<Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>>(seq);
            __builder.AddComponentParameter(__seq0, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.Data), (object)(__arg0));
            // The OnChange handler gets the new value typed as object, unlike ValueChanged, which
            // is typed TValue.
            __builder.AddComponentParameter(__seq1, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.OnChange), (object)(__arg1));
            __builder.AddComponentParameter(__seq2, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.DefaultText), (object)(__arg2));
            __builder.AddComponentParameter(__seq3, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.TextField), (object)(__arg3));
            __builder.AddComponentParameter(__seq4, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.ValueField), (object)(__arg4));
            __builder.AddComponentParameter(__seq5, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.Width), (object)(__arg5));
            // This Value pairs with ValueChanged and ValueExpression to give the control two-way
            // binding. The expression identifies which member is bound.
            __builder.AddComponentParameter(__seq6, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.Value), (object)(__arg6));
            __builder.AddComponentParameter(__seq7, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.ValueChanged), (object)(__arg7));
            __builder.AddComponentParameter(__seq8, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.ValueExpression), (object)(__arg8));
            __builder.CloseComponent();
        }

        /// <summary>
        /// Same shape and order as CreateTelerikDropDownList_0, for a second list. DefaultText
        /// (__arg2) shows while nothing is selected.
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
        /// Builds a TelerikComboBox&lt;TItem, TValue&gt; that filters its items as the user types.
        /// Filterable (__arg2) turns filtering on, and DebounceDelay (__arg1) is the wait in
        /// milliseconds after the last keystroke before filtering runs. With a delay of 300, typing
        /// two letters quickly filters once, about 300 ms after the second. AllowCustom (__arg3)
        /// accepts typed text that matches no item, and ClearButton (__arg4) adds a control that
        /// clears the value.
        /// </summary>
        public static void CreateTelerikComboBox_2<TItem, TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Collections.Generic.IEnumerable<TItem> __arg0, int __seq1, global::System.Int32 __arg1, int __seq2, global::System.Boolean __arg2, int __seq3, global::System.Boolean __arg3, int __seq4, global::System.Boolean __arg4, int __seq5, global::System.String __arg5, int __seq6, global::System.String __arg6, int __seq7, TValue __arg7, int __seq8, global::Microsoft.AspNetCore.Components.EventCallback<TValue> __arg8, int __seq9, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> __arg9)
        {
            // Ten parameters follow, each with its own sequence number, and all belong to this
            // combo box frame.
            __builder.OpenComponent<Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>>(seq);
            __builder.AddComponentParameter(__seq0, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Data), (object)(__arg0));
            // DebounceDelay is passed as an int and boxed by the object cast like every other
            // argument.
            __builder.AddComponentParameter(__seq1, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.DebounceDelay), (object)(__arg1));
            __builder.AddComponentParameter(__seq2, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Filterable), (object)(__arg2));
            __builder.AddComponentParameter(__seq3, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.AllowCustom), (object)(__arg3));
            __builder.AddComponentParameter(__seq4, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.ClearButton), (object)(__arg4));
            __builder.AddComponentParameter(__seq5, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.FillMode), (object)(__arg5));
            __builder.AddComponentParameter(__seq6, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Width), (object)(__arg6));
            __builder.AddComponentParameter(__seq7, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Value), (object)(__arg7));
            __builder.AddComponentParameter(__seq8, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.ValueChanged), (object)(__arg8));
            __builder.AddComponentParameter(__seq9, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.ValueExpression), (object)(__arg9));
            // Closes the combo box so later content is not nested inside it.
            __builder.CloseComponent();
        }

        /// <summary>
        /// Builds a TelerikCheckBox&lt;TValue&gt; with an Id. Its type comes from __arg1, so a bool
        /// value makes the callback an EventCallback&lt;bool&gt;.
        /// </summary>
        public static void CreateTelerikCheckBox_3<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String __arg0, int __seq1, TValue __arg1, int __seq2, global::Microsoft.AspNetCore.Components.EventCallback<TValue> __arg2, int __seq3, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> __arg3)
        {
            __builder.OpenComponent<Telerik.Blazor.Components.TelerikCheckBox<TValue>>(seq);
            __builder.AddComponentParameter(__seq0, nameof(Telerik.Blazor.Components.TelerikCheckBox<TValue>.Id), (object)(__arg0));
            __builder.AddComponentParameter(__seq1, nameof(Telerik.Blazor.Components.TelerikCheckBox<TValue>.Value), (object)(__arg1));
            __builder.AddComponentParameter(__seq2, nameof(Telerik.Blazor.Components.TelerikCheckBox<TValue>.ValueChanged), (object)(__arg2));
            __builder.AddComponentParameter(__seq3, nameof(Telerik.Blazor.Components.TelerikCheckBox<TValue>.ValueExpression), (object)(__arg3));
            __builder.CloseComponent();
        }

        /// <summary>
        /// Identical to CreateTelerikCheckBox_3 and used for a second check box with its own Id and
        /// binding.
        /// </summary>
        public static void CreateTelerikCheckBox_4<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String __arg0, int __seq1, TValue __arg1, int __seq2, global::Microsoft.AspNetCore.Components.EventCallback<TValue> __arg2, int __seq3, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> __arg3)
        {
            __builder.OpenComponent<Telerik.Blazor.Components.TelerikCheckBox<TValue>>(seq);
            __builder.AddComponentParameter(__seq0, nameof(Telerik.Blazor.Components.TelerikCheckBox<TValue>.Id), (object)(__arg0));
            __builder.AddComponentParameter(__seq1, nameof(Telerik.Blazor.Components.TelerikCheckBox<TValue>.Value), (object)(__arg1));
            __builder.AddComponentParameter(__seq2, nameof(Telerik.Blazor.Components.TelerikCheckBox<TValue>.ValueChanged), (object)(__arg2));
            __builder.AddComponentParameter(__seq3, nameof(Telerik.Blazor.Components.TelerikCheckBox<TValue>.ValueExpression), (object)(__arg3));
            __builder.CloseComponent();
        }
    }
    #pragma warning restore 1591
}
