/*
 * Provides a helper that builds a TelerikContextMenu<TItem> on a RenderTreeBuilder. The menu gets
 * a CSS class, its item list, a click callback typed by TItem, and a reference capture that hands
 * the created menu instance back to the caller. C# infers TItem from the item list and the
 * callback.
 */
namespace __Blazor.ElneNia.SoltaRo.WebApp.UI.Variables.VariableTimeStampEditorView
{
    #line default
    using global::System;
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
    using global::Telerik.Blazor;
    using global::Telerik.Blazor.Components;
    using global::ElneNia.SoltaRo.Plugin.Common.Data.Entities;
    #line hidden

    internal static class TypeInference
    {
        /// <summary>
        /// __arg3 is an Action, not a parameter value, so it is not added with
        /// AddComponentParameter and instead receives the component instance.
        /// </summary>
        public static void CreateTelerikContextMenu_0<TItem>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String __arg0, int __seq1, global::System.Collections.Generic.IEnumerable<TItem> __arg1, int __seq2, global::Microsoft.AspNetCore.Components.EventCallback<TItem> __arg2, int __seq3, global::System.Action<global::Telerik.Blazor.Components.TelerikContextMenu<TItem>> __arg3)
        {
            __builder.OpenComponent<Telerik.Blazor.Components.TelerikContextMenu<TItem>>(seq);
            __builder.AddComponentParameter(__seq0, nameof(Telerik.Blazor.Components.TelerikContextMenu<TItem>.Class), (object)(__arg0));
            __builder.AddComponentParameter(__seq1, nameof(Telerik.Blazor.Components.TelerikContextMenu<TItem>.Data), (object)(__arg1));
            // OnClick receives the clicked item itself, typed TItem.
            __builder.AddComponentParameter(__seq2, nameof(Telerik.Blazor.Components.TelerikContextMenu<TItem>.OnClick), (object)(__arg2));
            // The renderer calls this lambda with the live component instance. The cast gives
            // __arg3 a reference typed as TelerikContextMenu<TItem>, which the caller can use
            // after rendering.
            __builder.AddComponentReferenceCapture(__seq3, (__value) => {
            __arg3((global::Telerik.Blazor.Components.TelerikContextMenu<TItem>)__value);
        }
        );
            __builder.CloseComponent();
        }
    }
}
