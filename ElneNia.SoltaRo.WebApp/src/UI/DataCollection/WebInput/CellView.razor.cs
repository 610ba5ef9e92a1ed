/*
 * Holds the state and handlers behind the view of one spreadsheet cell, with a local string copy
 * of the cell's value. When editing is permitted, a click on an input cell puts the cell into edit
 * mode and flags that focus is wanted, and the next render moves focus to the text box through
 * JavaScript. A committed change leaves edit mode and writes the text back to the cell, while a
 * blur only leaves edit mode.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using ElneNia.Utils.Static.LinqExtensions;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.WebView.Model;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.WebInput
{
    public partial class CellView : ComponentBase
    {
        [Parameter]
        public bool EditingPermitted { get; set; } = false;

        [Parameter]
        public XlCell CellItem { get; set; }

        [Parameter]
        public XlRow RowItem { get; set; }

        public string Value { get; set; }

        [Inject]
        private IJSRuntime _jsRuntime { get; set; }

        /// <summary>
        /// The ID joins sheet name, row and column; for example, sheet S1, row 3, column 2 gives
        /// txt_S1_3_2, and the JavaScript focus call looks the box up by it.
        /// </summary>
        public string TextBoxId { get { return $"txt_{CellItem.SheetName}_{CellItem.RowNumber}_{CellItem.ColNumber}"; } }
        public Telerik.Blazor.Components.TelerikTextBox TextBoxRef { get; set; }
        public bool _doSetFocus = false;

        public override async Task SetParametersAsync(ParameterView parameters)
        {
            await base.SetParametersAsync(parameters);
            // Value is reloaded from the cell each time parameters are set, so text held only in
            // Value is replaced.
            Value = CellItem.GetCellValue();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (TextBoxRef != null && _doSetFocus)
            {
                // The flag is cleared before any await, so a render that runs during the delay
                // does not start a second focus.
                _doSetFocus = false;
                // If the textbox was just rendered, a focus insn't going to work maybe
                // because it's not done being rendered
                // This delay seems to work and is very tiny, just delays the focus by 1 millisecond
                await Task.Delay(1);
                await _jsRuntime.InvokeVoidAsync("setTextBoxFocus", TextBoxId);
                StateHasChanged();
            }
            await base.OnAfterRenderAsync(firstRender);
        }

        private Task OnClickHandler()
        {
            // A click on a cell already in edit returns early and does not set the focus flag
            // again.
            if (!EditingPermitted || !CellItem.IsInput)
                return Task.CompletedTask;
            if (CellItem.InEdit)
                return Task.CompletedTask;
            CellItem.SetEditMode(true);
            _doSetFocus = true;
            return Task.CompletedTask;
        }

        private void OnChangedHandler(object newValue)
        {
            CellItem.SetEditMode(false);
            // A null value stays null and does not become an empty string.
            Value = (newValue == null ? null : newValue.ToString());
            CellItem.SetCellValue(Value, true);
        }

        private void OnBlur()
        {
            if (!CellItem.InEdit)
                return;
            CellItem.SetEditMode(false);
            // The value isn't set yet when this fires, so it is stored in OnChangedHandler
        }

        public string GetCellCssClasses()
        {
            string css = string.Empty;
            // Each matching class is written with a trailing space, so an input cell in edit gives
            // "dc-input-cell dc-edit-cell ".
            css += (EditingPermitted && CellItem.IsInput ? "dc-input-cell " : "");
            css += (CellItem.HighlightCell ? "dc-highlight-cell " : "");
            css += (CellItem.InEdit ? "dc-edit-cell " : "");
            return css;
        }
    }
}
