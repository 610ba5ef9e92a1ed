namespace ElneNia.SoltaRo.AddIn.UI.Shared
{
    /// <summary>
    /// Hooks the reference editor to Excel's workbook and selection events while it is open.
    /// </summary>
    public partial class FormRefEdit
    {
        private void SinkEvents()
        {
            if (XlApp == null) return;
            XlApp.WorkbookActivate += XlApp_WorkbookActivate;
            XlApp.WorkbookBeforeClose += XlAppOnWorkbookBeforeClose;
            XlApp.SheetSelectionChange += XlApp_SheetSelectionChange;
        }

        private void UnsinkEvents()
        {
            if (XlApp == null) return;
            XlApp.WorkbookActivate -= XlApp_WorkbookActivate;
            XlApp.WorkbookBeforeClose -= XlAppOnWorkbookBeforeClose;
            XlApp.SheetSelectionChange -= XlApp_SheetSelectionChange;
        }
    }
}
