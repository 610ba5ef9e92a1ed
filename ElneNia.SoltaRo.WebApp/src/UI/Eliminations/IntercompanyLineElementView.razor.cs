/*
 * Renders one journal entry line's value for a single named dimension, styled by whether that
 * dimension is selected on the line. On first initialization the component asks the line for its
 * selection of the dimension and keeps it. ExtraClass then turns that selection state into a CSS
 * class for the markup.
 */
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.WebApp.UI.Journals.ViewModel;
using System.ComponentModel.DataAnnotations;
using Telerik.Blazor.Components;


namespace ElneNia.SoltaRo.WebApp.UI.Eliminations
{
    public partial class IntercompanyLineElementView : ComponentBase
    {
        #region Parameters

        [Parameter]
        public JournalEntryLineViewModel EntryLine { get; set; }

        [Parameter]
        public string DimensionName { get; set; }

        #endregion

        #region Properties

        public LineDimensionSelection LineSelection { get; set; }

        public string ExtraClass
        {
            get
            {
                if (LineSelection.IsSelected == true)
                {
                    return string.Empty;
                }
                else
                {
                    return "descriptors-item-na";
                }
            }
        }

        #endregion

        #region Event Handling

        /// <summary>
        /// The selection is resolved only here, so later changes to EntryLine or DimensionName do
        /// not refresh it.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadLineSelection();
            await base.OnInitializedAsync();
        }

        #endregion

        #region Helper Methods

        private async Task LoadLineSelection()
        {
            LineSelection = EntryLine.GetLineDimensionSelection(DimensionName);
            await base.OnParametersSetAsync();
        }

        #endregion
    }
}
