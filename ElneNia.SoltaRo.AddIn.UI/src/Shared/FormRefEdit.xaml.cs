/*
 * Lets the user pick a cell reference in Excel from a WPF window, and keeps the address text box
 * in step with the current sheet selection. The constructor seeds the box from a given value or
 * from the current selection. After that, Excel events drive it: each selection change rewrites
 * the address, activating another workbook switches back to the parent, and closing the parent
 * workbook is cancelled. The Allow and Use flags decide how a selection is turned into text.
 * Clicking OK closes the window, and the Closed handler unregisters the Excel events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Office.Interop.Excel;
using ElneNia.Toolkit.Office.Excel.Utils;

namespace ElneNia.SoltaRo.AddIn.UI.Shared
{
    /// <inheritdoc />
    public partial class FormRefEdit: System.Windows.Window
    {
        private readonly Microsoft.Office.Interop.Excel.Application _xlApp;
        private readonly Workbook    _parentWorkbook;
        private readonly Worksheet   _parentWorksheet;
        /// <summary>
        /// Only checked for null: SaveUserSelection sets SelectionMade only when a parent window
        /// was given.
        /// </summary>
        private readonly object      _parentForm;

        #region constructors/destructors

        public FormRefEdit(Microsoft.Office.Interop.Excel.Application xl, Microsoft.Office.Interop.Excel.Workbook workbook, Microsoft.Office.Interop.Excel.Worksheet worksheet, System.Windows.Window parentWindow, string initialValue)
        {
            InitializeComponent();
            _xlApp          = xl;                
            _parentWorksheet= worksheet;
            _parentWorkbook = workbook;
            _parentForm     = parentWindow;
            SelectionMade   = false;
            
            // With no starting value and a known worksheet, the box starts with the current Excel
            // selection as an absolute A1 address such as $B$2. Otherwise it takes the given
            // value, and null becomes empty.
            if (string.IsNullOrWhiteSpace(initialValue) && _parentWorksheet != null)
            {
                TxtRefEdit.Text += RangeUtilities.RangeInvoke<string>((object)_xlApp.Selection, "Address", new object[] { true, true, XlReferenceStyle.xlA1 });
            }
            else
            {
                TxtRefEdit.Text = initialValue ?? string.Empty;
            }            

            TxtRefEdit.Focus();
            SinkEvents();            
        }

        #endregion

        #region Private properties

        // ReSharper disable once InconsistentNaming
        private Microsoft.Office.Interop.Excel.Application XlApp => _xlApp;

        private Workbook ParentWorkbook => _parentWorkbook;

        private Worksheet ParentWorksheet => _parentWorksheet;

        private object ParentForm => _parentForm;

        private string ParentWorkbookName => ParentWorkbook != null ? ParentWorkbook.Name : "";

        private string ParentWorksheetName => ParentWorksheet != null ? ParentWorksheet.Name : "";

        #endregion

        #region Properties

        /// <summary>
        /// When set, each selection area is reduced to its first cell.
        /// </summary>
        public bool AllowSingleCellOnly { get; set; }

        /// <summary>
        /// When false, only the first area of a multi-area selection is used.
        /// </summary>
        public bool AllowNonContiguous { get; set; }

        /// <summary>
        /// When set, addresses are built area by area, and an area on a sheet other than the parent
        /// sheet gets a quoted sheet prefix.
        /// </summary>
        public bool UseSheetInAddress { get; set; }

        public bool UseWorkbookInAddress { get; set; }

        /// <summary>
        /// Indicates if a selection has been made
        /// </summary>
        public bool SelectionMade { get; set; }
        #endregion

        #region Private methods

        /// <summary>
        /// Selecting all text on focus lets typing replace the whole reference.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {            
            var  textbox = sender as System.Windows.Controls.TextBox;
            if (textbox != null)
            {
                textbox.SelectAll();
            }            
        }

        private void RefEdit_ClickOK(object sender, RoutedEventArgs e)
        {
            SaveUserSelection();
        }

        /// <summary>
        /// Unregisters the Excel event handlers when the window closes. The application, workbook
        /// and worksheet belong to the caller, which goes on using them, so they are not released.
        /// </summary>
        private void FormRefEdit_OnClosed(object sender, EventArgs e)
        {            
            UnsinkEvents();
        }

        /// <summary>
        /// Names are compared case-insensitively. Activating any other workbook shows an error and
        /// reactivates the parent workbook, if one was given.
        /// </summary>
        private void XlApp_WorkbookActivate(Workbook wb)
        {            
            // This event occurs when the user changes the active workbook...
            if (String.Compare(ParentWorkbookName, wb.Name, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                LabelErrorMsg.Content = "Reference must be within this workbook!";
                ParentWorkbook?.Activate();
            }
        }

        // ReSharper disable once InconsistentNaming
        private void XlAppOnWorkbookBeforeClose(Workbook wb, ref bool cancel)
        {
            // This event occurs when the user tries to close a workbook.  If our source workbook is being
            // closed, then dont allow this workbook to be closed...
            if (String.Compare(ParentWorkbookName, wb.Name, StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                LabelErrorMsg.Content = "You cannot close this workbook while selecting a cell reference!";
                cancel = true;
            }
        }

        /// <summary>
        /// Rebuilds the address from scratch on every selection change, so the box shows only the
        /// latest selection and nothing accumulates. Any exception leaves the previous text
        /// unchanged.
        /// </summary>
        private void XlApp_SheetSelectionChange(object sh, Microsoft.Office.Interop.Excel.Range target)
        {   
            string selectionAddress = "";
                
            try
            {
                if (UseSheetInAddress)
                {
                    // Sort through the selections...
                    foreach (Microsoft.Office.Interop.Excel.Range item in target.Areas)
                    {
                        // From the second area on, the loop either stops or adds a comma. For
                        // example, selecting A1 and C3 gives just $A$1 when only contiguous ranges
                        // are allowed, and $A$1,$C$3 otherwise.
                        if (selectionAddress.Length > 0)
                        {
                            if (AllowNonContiguous == false)
                            {                                    
                                break;
                            }

                            selectionAddress += ",";
                        }

                        Microsoft.Office.Interop.Excel.Range area = item;

                        // Capturing the worksheet for the current area...
                        Microsoft.Office.Interop.Excel.Worksheet activeWorksheet = area.Worksheet;
                        // An area on Sheet2 while the parent sheet is Sheet1 yields 'Sheet2'!$B$2.
                        if (activeWorksheet.Name != ParentWorksheetName)
                        {
                            selectionAddress += "'" + area.Worksheet.Name + "'!";
                        }

                        if (this.AllowSingleCellOnly)
                        {
                            // Cells[1] is the area's top-left cell, so B2:D4 becomes $B$2.
                            selectionAddress += RangeUtilities.RangeInvoke<string>((object)area.Cells[1, System.Type.Missing], "Address", new object[] { true, true, XlReferenceStyle.xlA1 });
                        }
                        else
                        {
                            selectionAddress += RangeUtilities.RangeInvoke<string>(area, "Address", new object[] { true, true, XlReferenceStyle.xlA1 });
                        }
                    }
                }
                else
                {
                    // Without sheet names the whole selection is addressed at once; only the first
                    // area is kept when non-contiguous ranges are not allowed.
                    if (this.AllowSingleCellOnly)
                    {
                        selectionAddress += RangeUtilities.RangeInvoke<string>((object)target.Cells[1, System.Type.Missing], "Address", new object[] { true, true, XlReferenceStyle.xlA1 });
                    }
                    else
                    {
                        if (AllowNonContiguous == false)
                        {
                            selectionAddress += RangeUtilities.RangeInvoke<string>(target.Areas[1], "Address", new object[] { true, true, XlReferenceStyle.xlA1 });
                        }
                        else
                        {
                            selectionAddress += RangeUtilities.RangeInvoke<string>(target, "Address", new object[] { true, true, XlReferenceStyle.xlA1 });
                        }
                    }
                }

                TxtRefEdit.Text = selectionAddress;
            }
            catch (Exception)
            {            
            }
        }

        /// <summary>
        /// The window closes whether or not a parent window was given; without one, SelectionMade
        /// stays false.
        /// </summary>
        private void SaveUserSelection()
        {
            if (ParentForm != null)
            {
                SelectionMade = true;
            }

            this.Close();
        }
        #endregion
    }
}
