/*
 * Supplies render helpers for the view in this namespace. Each method opens one Telerik component
 * on a RenderTreeBuilder, which is a drop-down list, combo box, numeric text box or check box,
 * then adds its parameters and closes it. Because the methods are generic, C# infers TItem, TValue
 * or T from the argument types a caller passes, so callers never write the component's type
 * arguments themselves. Every parameter comes with its own sequence number, which the renderer
 * uses to match frames between renders, so a call site must pass the same numbers on every render.
 * The helpers keep no state and touch only the builder they are given.
 */
namespace __Blazor.ElneNia.SoltaRo.WebApp.UI.Variables.VariableExcelScreenshotEditorView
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
    /// Holds one static method per component use. CreateTelerikDropDownList_0 and
    /// CreateTelerikDropDownList_1 have the same signature and body, yet each stays a separate
    /// method, so changing one does not affect the other's call site.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// Builds a TelerikDropDownList&lt;TItem, TValue&gt; whose items come from __arg0.
        /// TextField (__arg3) and ValueField (__arg4) name the item members used for the shown text
        /// and for the bound value. For example, with items that have a string Name and an int Id,
        /// TItem is the item type and TValue is int, so __arg6 must be an int, __arg7 an
        /// EventCallback&lt;int&gt; and __arg8 an expression such as () =&gt; someInt.
        /// </summary>
        public static void CreateTelerikDropDownList_0<TItem, TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Collections.Generic.IEnumerable<TItem> __arg0, int __seq1, global::Microsoft.AspNetCore.Components.EventCallback<object> __arg1, int __seq2, global::System.String __arg2, int __seq3, global::System.String __arg3, int __seq4, global::System.String __arg4, int __seq5, global::System.String __arg5, int __seq6, TValue __arg6, int __seq7, global::Microsoft.AspNetCore.Components.EventCallback<TValue> __arg7, int __seq8, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> __arg8)
        {
            // Every AddComponentParameter call below attaches to this open component frame, so
            // each must sit between OpenComponent and CloseComponent.
            __builder.OpenComponent<Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>>(seq);
            // nameof ties each parameter name to the Telerik property, so a renamed property
            // breaks the build instead of failing at render time. The cast to object selects the
            // AddComponentParameter overload that accepts any value.
            __builder.AddComponentParameter(__seq0, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.Data), (object)(__arg0));
            // OnChange is typed EventCallback<object>, so its handler receives the value as object
            // rather than as TValue and must cast it back.
            __builder.AddComponentParameter(__seq1, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.OnChange), (object)(__arg1));
            __builder.AddComponentParameter(__seq2, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.DefaultText), (object)(__arg2));
            __builder.AddComponentParameter(__seq3, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.TextField), (object)(__arg3));
            __builder.AddComponentParameter(__seq4, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.ValueField), (object)(__arg4));
            __builder.AddComponentParameter(__seq5, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.Width), (object)(__arg5));
            // Value, ValueChanged and ValueExpression together form a two-way binding. The
            // component reads Value, reports edits through ValueChanged, and uses ValueExpression
            // to identify the bound member, for instance for validation messages.
            __builder.AddComponentParameter(__seq6, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.Value), (object)(__arg6));
            __builder.AddComponentParameter(__seq7, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.ValueChanged), (object)(__arg7));
            __builder.AddComponentParameter(__seq8, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.ValueExpression), (object)(__arg8));
            // Ends the component frame. Without it, whatever the caller renders next would be
            // nested inside the drop-down list.
            __builder.CloseComponent();
        }

        /// <summary>
        /// Takes the same parameters in the same order as CreateTelerikDropDownList_0 and serves a
        /// second drop-down list. DefaultText (__arg2) is the text shown while no item is chosen.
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
        /// Builds a TelerikComboBox&lt;TItem, TValue&gt; with an Id, and its items come from
        /// __arg1. AllowCustom (__arg2) lets the user type a value that is not among the items, and
        /// ClearButton (__arg3) shows a button that empties the value. FillMode and Width are plain
        /// strings that reach the component unchecked.
        /// </summary>
        public static void CreateTelerikComboBox_2<TItem, TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String __arg0, int __seq1, global::System.Collections.Generic.IEnumerable<TItem> __arg1, int __seq2, global::System.Boolean __arg2, int __seq3, global::System.Boolean __arg3, int __seq4, global::System.String __arg4, int __seq5, global::System.String __arg5, int __seq6, TValue __arg6, int __seq7, global::Microsoft.AspNetCore.Components.EventCallback<TValue> __arg7, int __seq8, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> __arg8)
        {
            __builder.OpenComponent<Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>>(seq);
            __builder.AddComponentParameter(__seq0, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Id), (object)(__arg0));
            __builder.AddComponentParameter(__seq1, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Data), (object)(__arg1));
            __builder.AddComponentParameter(__seq2, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.AllowCustom), (object)(__arg2));
            __builder.AddComponentParameter(__seq3, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.ClearButton), (object)(__arg3));
            __builder.AddComponentParameter(__seq4, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.FillMode), (object)(__arg4));
            __builder.AddComponentParameter(__seq5, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Width), (object)(__arg5));
            __builder.AddComponentParameter(__seq6, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.Value), (object)(__arg6));
            __builder.AddComponentParameter(__seq7, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.ValueChanged), (object)(__arg7));
            __builder.AddComponentParameter(__seq8, nameof(Telerik.Blazor.Components.TelerikComboBox<TItem, TValue>.ValueExpression), (object)(__arg8));
            __builder.CloseComponent();
        }

        /// <summary>
        /// Builds a TelerikNumericTextBox&lt;T&gt; in which Min, Max and Value share the type T, so
        /// the inferred T must fit all three. With T = int, Min 1 and Max 10, the component bounds
        /// entry to 1 through 10.
        /// </summary>
        public static void CreateTelerikNumericTextBox_3<T>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, T __arg0, int __seq1, T __arg1, int __seq2, T __arg2, int __seq3, global::Microsoft.AspNetCore.Components.EventCallback<T> __arg3, int __seq4, global::System.Linq.Expressions.Expression<global::System.Func<T>> __arg4)
        {
            __builder.OpenComponent<Telerik.Blazor.Components.TelerikNumericTextBox<T>>(seq);
            __builder.AddComponentParameter(__seq0, nameof(Telerik.Blazor.Components.TelerikNumericTextBox<T>.Min), (object)(__arg0));
            __builder.AddComponentParameter(__seq1, nameof(Telerik.Blazor.Components.TelerikNumericTextBox<T>.Max), (object)(__arg1));
            __builder.AddComponentParameter(__seq2, nameof(Telerik.Blazor.Components.TelerikNumericTextBox<T>.Value), (object)(__arg2));
            __builder.AddComponentParameter(__seq3, nameof(Telerik.Blazor.Components.TelerikNumericTextBox<T>.ValueChanged), (object)(__arg3));
            __builder.AddComponentParameter(__seq4, nameof(Telerik.Blazor.Components.TelerikNumericTextBox<T>.ValueExpression), (object)(__arg4));
            __builder.CloseComponent();
        }

        /// <summary>
        /// Builds another TelerikDropDownList, this one with an Id but no TextField, ValueField,
        /// DefaultText or OnChange. The component's own defaults apply for those, and edits reach
        /// the caller only through ValueChanged.
        /// </summary>
        public static void CreateTelerikDropDownList_4<TItem, TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String __arg0, int __seq1, global::System.Collections.Generic.IEnumerable<TItem> __arg1, int __seq2, global::System.String __arg2, int __seq3, global::System.String __arg3, int __seq4, TValue __arg4, int __seq5, global::Microsoft.AspNetCore.Components.EventCallback<TValue> __arg5, int __seq6, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> __arg6)
        {
            __builder.OpenComponent<Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>>(seq);
            __builder.AddComponentParameter(__seq0, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.Id), (object)(__arg0));
            __builder.AddComponentParameter(__seq1, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.Data), (object)(__arg1));
            __builder.AddComponentParameter(__seq2, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.FillMode), (object)(__arg2));
            __builder.AddComponentParameter(__seq3, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.Width), (object)(__arg3));
            __builder.AddComponentParameter(__seq4, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.Value), (object)(__arg4));
            __builder.AddComponentParameter(__seq5, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.ValueChanged), (object)(__arg5));
            __builder.AddComponentParameter(__seq6, nameof(Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>.ValueExpression), (object)(__arg6));
            __builder.CloseComponent();
        }

        /// <summary>
        /// Builds a TelerikCheckBox&lt;TValue&gt; with an Id. TValue is inferred from __arg1, for
        /// example bool for a plain check box, and ValueChanged and ValueExpression must carry that
        /// same type.
        /// </summary>
        public static void CreateTelerikCheckBox_5<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String __arg0, int __seq1, TValue __arg1, int __seq2, global::Microsoft.AspNetCore.Components.EventCallback<TValue> __arg2, int __seq3, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> __arg3)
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
