/*
 * Renders one spreadsheet cell that shows its display text until it is clicked, then swaps in a
 * Telerik text box for editing. A click puts the cell into edit mode and raises a focus flag.
 * After the re-render creates the text box, OnAfterRenderAsync moves keyboard focus to it through
 * JavaScript, using its generated id. A committed change leaves edit mode and writes the new text
 * back to the cell, while losing focus without a change only leaves edit mode; the edit state
 * lives on the Cell, not in this component.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.WebView.Model;
using Telerik.Blazor.Components;


namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.WebInput
{
    public class InputCell : ComponentBase
    {
        [Parameter]
        public XlCell Cell { get; set; }

        public string Value { get; set; }

        [Inject]
        private IJSRuntime _jsRuntime { get; set; }

        /// <summary>
        /// Built from the sheet, row and column, so sheet Data, row 4, column 2 gives txt_Data_4_2;
        /// this keeps the id unique per cell so the script can find the element.
        /// </summary>
        public string TextBoxId => $"txt_{Cell.SheetName}_{Cell.RowNumber}_{Cell.ColNumber}";
        public TelerikTextBox TextBoxRef { get; set; }

        /// <summary>
        /// Set by a click that enters edit mode and cleared before the focus call, so focus is
        /// requested once per entry into editing even though the later StateHasChanged triggers
        /// another render.
        /// </summary>
        public bool _doSetFocus = false;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "dc-cell-edit-wrapper");
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClickHandler));

            if (Cell.InEdit)
            {
                builder.OpenComponent<TelerikTextBox>(3);
                builder.AddComponentParameter(4, "Id", TextBoxId);
                builder.AddComponentParameter(5, "Value", Value);
                builder.AddComponentParameter(6, "OnChange", EventCallback.Factory.Create<object>(this, OnChangedHandler));
                builder.AddComponentParameter(7, "OnBlur", EventCallback.Factory.Create(this, OnBlur));
                builder.AddComponentReferenceCapture(8, reference => TextBoxRef = (TelerikTextBox)reference);
                builder.CloseComponent();
            }
            else
            {
                builder.AddContent(9, Cell.DisplayValue);
            }

            builder.CloseElement();
        }

        protected override void OnParametersSet()
        {
            // Reloads Value from the cell on every parameter set, so any parent re-render discards
            // typed text and shows the cell's stored value.
            Value = Cell.GetCellValue();
            base.OnParametersSet();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (TextBoxRef != null && _doSetFocus)
            {
                _doSetFocus = false;
                await Task.Delay(1);
                await _jsRuntime.InvokeVoidAsync("setTextBoxFocus", TextBoxId);
                StateHasChanged();
            }
            await base.OnAfterRenderAsync(firstRender);
        }

        private Task OnClickHandler()
        {
            // Clicks inside the open text box bubble up to the wrapper span; ignoring them stops
            // the focus flag from being raised again while the user types.
            if (Cell.InEdit)
            {
                return Task.CompletedTask;
            }

            Cell.SetEditMode(true);
            _doSetFocus = true;

            return Task.CompletedTask;
        }

        private void OnChangedHandler(object newValue)
        {
            // OnChange fires when the text is committed; leaving edit mode first means the next
            // render shows the display text instead of the text box.
            Cell.SetEditMode(false);
            Value = newValue.ToString();
            Cell.SetCellValue(Value, true);
        }

        private void OnBlur()
        {
            if (!Cell.InEdit)
            {
                return;
            }

            Cell.SetEditMode(false);
        }
    }
}
