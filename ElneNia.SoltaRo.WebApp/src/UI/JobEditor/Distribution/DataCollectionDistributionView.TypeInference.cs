// The builder that DataCollectionDistributionView.razor.g.cs calls for its contact mapping drop-down,
// as the Razor compiler writes it for a generic component whose types are inferred from its arguments.
namespace __Blazor.ElneNia.SoltaRo.WebApp.UI.JobEditor.Distribution.DataCollectionDistributionView
{
    /// <summary>
    /// Holds the generic helper used to open a TelerikDropDownList whose TItem and TValue are not
    /// written out at the call site.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// C# infers TItem from __arg0 and TValue from __arg4, __arg5 and __arg6, so the call
        /// compiles only if they all agree. Each argument arrives with its own sequence number, so
        /// the caller's numbering carries over to the builder.
        /// </summary>
        public static void CreateTelerikDropDownList_0<TItem, TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Collections.Generic.IEnumerable<TItem> __arg0, int __seq1, global::System.String __arg1, int __seq2, global::System.String __arg2, int __seq3, global::System.String __arg3, int __seq4, TValue __arg4, int __seq5, global::Microsoft.AspNetCore.Components.EventCallback<TValue> __arg5, int __seq6, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> __arg6)
        {
            __builder.OpenComponent<global::Telerik.Blazor.Components.TelerikDropDownList<TItem, TValue>>(seq);
            __builder.AddComponentParameter(__seq0, "Data", __arg0);
            __builder.AddComponentParameter(__seq1, "ValueField", __arg1);
            __builder.AddComponentParameter(__seq2, "TextField", __arg2);
            __builder.AddComponentParameter(__seq3, "Width", __arg3);
            __builder.AddComponentParameter(__seq4, "Value", __arg4);
            __builder.AddComponentParameter(__seq5, "ValueChanged", __arg5);
            __builder.AddComponentParameter(__seq6, "ValueExpression", __arg6);
            __builder.CloseComponent();
        }
    }
}
