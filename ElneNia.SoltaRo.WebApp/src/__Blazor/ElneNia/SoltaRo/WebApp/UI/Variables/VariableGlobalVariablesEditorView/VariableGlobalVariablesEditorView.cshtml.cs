/*
 * Provides generic helpers that build a MudBlazor radio group and radio buttons on a
 * RenderTreeBuilder, letting C# infer the option type T from the values passed. The group takes
 * the selected option, its change callback and a ChildContent fragment. A radio built by
 * CreateMudRadio_1 joins the group when rendered inside that fragment with an Option of the same
 * T.
 */
namespace __Blazor.ElneNia.SoltaRo.WebApp.UI.Variables.VariableGlobalVariablesEditorView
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
    using global::MudBlazor;
    #line hidden

    /// <summary>
    /// Stateless. Each method opens, fills and closes exactly one component frame.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// SelectedOption (__arg1) and SelectedOptionChanged (__arg2) bind the group's value. If a
        /// radio whose Option is "B" is clicked, the callback fires with "B". Class (__arg0) is a
        /// CSS class string.
        /// </summary>
        public static void CreateMudRadioGroup_0<T>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String __arg0, int __seq1, T __arg1, int __seq2, global::Microsoft.AspNetCore.Components.EventCallback<T> __arg2, int __seq3, global::Microsoft.AspNetCore.Components.RenderFragment __arg3)
        {
            __builder.OpenComponent<MudBlazor.MudRadioGroup<T>>(seq);
            __builder.AddComponentParameter(__seq0, nameof(MudBlazor.MudRadioGroup<T>.Class), (object)(__arg0));
            __builder.AddComponentParameter(__seq1, nameof(MudBlazor.MudRadioGroup<T>.SelectedOption), (object)(__arg1));
            __builder.AddComponentParameter(__seq2, nameof(MudBlazor.MudRadioGroup<T>.SelectedOptionChanged), (object)(__arg2));
            __builder.AddComponentParameter(__seq3, nameof(MudBlazor.MudRadioGroup<T>.ChildContent), (object)(__arg3));
            __builder.CloseComponent();
        }

        /// <summary>
        /// Option (__arg1) is the value this button stands for, Size (__arg0) sets its size, and
        /// ChildContent (__arg2) is its label.
        /// </summary>
        public static void CreateMudRadio_1<T>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::MudBlazor.Size __arg0, int __seq1, T __arg1, int __seq2, global::Microsoft.AspNetCore.Components.RenderFragment __arg2)
        {
            __builder.OpenComponent<MudBlazor.MudRadio<T>>(seq);
            __builder.AddComponentParameter(__seq0, nameof(MudBlazor.MudRadio<T>.Size), (object)(__arg0));
            __builder.AddComponentParameter(__seq1, nameof(MudBlazor.MudRadio<T>.Option), (object)(__arg1));
            __builder.AddComponentParameter(__seq2, nameof(MudBlazor.MudRadio<T>.ChildContent), (object)(__arg2));
            __builder.CloseComponent();
        }
    }
    #pragma warning restore 1591
}
