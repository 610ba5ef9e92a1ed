// The ElneNia.SoltaRo.Web.Common.UI.Controls.TelerikLocalization namespace that a caller (the web app's
// ActivityHistoryDiagnosticsView) imports; it uses nothing from it.
namespace ElneNia.SoltaRo.Web.Common.UI.Controls.TelerikLocalization
{
    internal static class TelerikLocalizationNamespace
    {
    }
}
