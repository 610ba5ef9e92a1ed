// Stand-in for Telerik UI for Blazor: the Telerik.Blazor.Components.ToolBar namespace that a caller imports; it uses nothing from it.
namespace Telerik.Blazor.Components.ToolBar
{
    internal static class ToolBarNamespace
    {
    }
}
