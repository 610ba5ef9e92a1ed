using System.Linq;
using System.Threading.Tasks;
using Aspose.Cells;
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.WebView.Model;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.WebInput
{
    public partial class BookView : ComponentBase, IDisposable
    {
        [Parameter]
        public bool EditingPermitted { get; set; } = false;
        public bool AllowCellEditing
        {
            get
            {
                return EditingPermitted && UserType == OwnerTypeEnum.Input;
            }
        }
        [Parameter]
        public XlBook Book { get; set; }
        [Parameter]
        public OwnerTypeEnum UserType { get; set; }

        public XlSheet ActiveWorksheet { get; set; }

        [Inject]
        private IJSRuntime _jsRuntime { get; set; }

        public override async Task SetParametersAsync(ParameterView parameters)
        {
            await base.SetParametersAsync(parameters);
            // Unsubscribing before subscribing keeps exactly one handler attached, since
            // SetParametersAsync runs again on every parent render.
            Book.OnRecalculate -= OnRecalculate;
            Book.OnRecalculate += OnRecalculate;
            // The selected sheet is kept while it belongs to the book, else the view goes to the
            // first sheet; FirstOrDefault gives null for a book without sheets, and SetImages
            // then returns early.
            await ChangeSheet(ActiveWorksheet != null && Book.Sheets.Contains(ActiveWorksheet) ? ActiveWorksheet : Book.Sheets.FirstOrDefault());
        }

        /// <summary>
        /// Event handlers return void, so this is async void; an exception thrown after the await
        /// is not seen by the caller.
        /// </summary>
        private async void OnRecalculate()
        {
            StateHasChanged();
            // set the images after recalculate to pick up changes
            await SetImages();
        }

        private async Task ChangeSheet(XlSheet xlSheet)
        {
            ActiveWorksheet = xlSheet;
            await SetImages();
        }

        /// <summary>
        /// Images go to the browser through JS interop after the grid renders the img elements by
        /// id, so a chart or picture only appears once this has run for the active sheet.
        /// </summary>
        public async Task SetImages()
        {
            if (Book.IsDisposed)
                return;

            if (ActiveWorksheet == null)
                return;

            var allElements = ActiveWorksheet.Charts.OfType<IXlHasGetImageStream>()
                .Concat(ActiveWorksheet.Pictures.OfType<IXlHasGetImageStream>())
                .ToList();

            //Set all the images                        
            foreach (var currentElement in allElements)
            {
                // A failure on one element is swallowed so the rest of the images still get sent.
                try
                {
                    var stream = currentElement.GetImageStream();
                    if (stream != null)
                    {
                        await _jsRuntime.InvokeVoidAsync("setImage", currentElement.Id, new DotNetStreamReference(stream));
                    }
                }
                catch (Exception)
                {
                    //something happens with the Dotnet Stream Reference if you switch between tabs quick enough.
                }
            }
        }

        /// <summary>
        /// Detaching from Book stops a recalculation from calling StateHasChanged on a component
        /// that is no longer shown.
        /// </summary>
        public void Dispose()
        {
            if (Book != null)
            {
                Book.OnRecalculate -= OnRecalculate;
            }
        }

    }
}
