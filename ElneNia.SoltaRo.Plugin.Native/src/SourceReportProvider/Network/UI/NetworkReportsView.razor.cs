/*
 * Renders the settings pane of a network report provider and binds its form directly to the loaded
 * settings object. OnInitializedAsync loads the settings for InstanceId and shares them with the
 * base pane before the base initialization runs. BuildRenderTree then draws a loader, a toolbar
 * built by BuildToolbarContent, and a property list whose inputs write each change back into
 * _providerSettings. Saving, testing and the loading flag come from the base pane through
 * OnSaveChanges, OnTest, IsSaveEnabled and LoadingVisible, so this class only supplies the fields
 * and the help address.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Telerik.Blazor.Components;
using ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;
using ElneNia.SoltaRo.Web.Common.UI.Controls;
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.Native.SourceReportProvider.Network.UI
{
    /// <summary>
    /// Admin pane for a network report folder: enable, name and folder path, with save, test and
    /// help buttons.
    /// </summary>
    public class NetworkReportsView : ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.UI.BaseReportProviderAdministrationPane
    {
        private const string HelpUrl = "https://docs.elnenia.example/soltaro/docs/network-share";

        /// <summary>
        /// Every ValueChanged callback below writes into this object and every render reads it, so
        /// it must be set before the first render.
        /// </summary>
        protected NetworkReportProviderSettings _providerSettings;
        [Parameter]
        public string InstanceId { get; set; }

        protected override async Task OnInitializedAsync()
        {
            // This call is synchronous and comes before the first await, so the field is already
            // set when Blazor first renders the component. BuildRenderTree reads it without a null
            // check, so the lookup must return an object.
            _providerSettings = _sourceReportRepositoryService.GetSourceReportProviderSettings<NetworkReportProviderSettings>(InstanceId);
            // This is set before base.OnInitializedAsync so that the base initialization already
            // sees the loaded settings.
            _baseProviderSettings = _providerSettings;
            await base.OnInitializedAsync();
        }

        /// <summary>
        /// The sequence numbers are constant literals that identify each call site for Blazor's
        /// diff between renders. Gaps between them are harmless, and each nested RenderFragment
        /// builds its own frames.
        /// </summary>
        protected override void BuildRenderTree( RenderTreeBuilder builder )
        {
            // The loader is drawn first and stays hidden unless LoadingVisible is true.
            builder.OpenComponent<TelerikLoaderContainer>( 0 );
            builder.AddComponentParameter( 1, "Visible", LoadingVisible );
            builder.CloseComponent();
            builder.OpenComponent<TelerikToolBar>( 3 );
            builder.AddAttribute( 4, "ChildContent", (RenderFragment)BuildToolbarContent );
            builder.CloseComponent();

            builder.OpenElement( 29, "div" );
            builder.AddAttribute( 30, "class", "administration-scrollable-body" );
            builder.OpenComponent<PropertyList>( 31 );
            builder.AddComponentParameter( 32, "Width", "800px" );
            builder.AddAttribute( 33, "ChildContent", (RenderFragment)( listBuilder =>
            {
                listBuilder.OpenComponent<Category>( 34 );
                listBuilder.AddComponentParameter( 35, "Title", "Report Provider Settings" );
                listBuilder.AddAttribute( 36, "ChildContent", (RenderFragment)( categoryBuilder =>
                {
                    categoryBuilder.OpenComponent<Row>( 37 );
                    categoryBuilder.AddAttribute( 38, "ChildContent", (RenderFragment)( rowBuilder =>
                    {
                        rowBuilder.OpenComponent<CheckboxWithLabel>( 39 );
                        // The callback is created with this component as receiver, so Blazor
                        // re-renders the pane after each change and Value shows the new flag.
                        // Unlike the text boxes, the checkbox gets no ValueExpression.
                        rowBuilder.AddComponentParameter( 40, "Value", _providerSettings.Enabled );
                        rowBuilder.AddComponentParameter( 41, "ValueChanged",
                            EventCallback.Factory.Create<bool>( this, ( bool value ) => { _providerSettings.Enabled = value; } ) );
                        rowBuilder.AddAttribute( 42, "ChildContent", (RenderFragment)( labelBuilder =>
                        {
                            labelBuilder.AddContent( 43, "Enable report provider" );
                        } ) );
                        rowBuilder.CloseComponent();
                    } ) );
                    categoryBuilder.CloseComponent();

                    categoryBuilder.OpenComponent<Row>( 45 );
                    categoryBuilder.AddComponentParameter( 46, "Title", "Report Provider Name" );
                    categoryBuilder.AddAttribute( 47, "ChildContent", (RenderFragment)( rowBuilder =>
                    {
                        rowBuilder.OpenComponent<TelerikTextBox>( 48 );
                        rowBuilder.AddComponentParameter( 49, "Value", _providerSettings.RootDisplayName );
                        rowBuilder.AddComponentParameter( 50, "ValueChanged",
                            EventCallback.Factory.Create<string>( this, ( string value ) => { _providerSettings.RootDisplayName = value; } ) );
                        // ValueExpression names the bound property so the text box can identify
                        // its field, for example for validation. It must point at the same
                        // property that ValueChanged writes.
                        rowBuilder.AddComponentParameter( 51, "ValueExpression",
                            (Expression<Func<string>>)( () => _providerSettings.RootDisplayName ) );
                        rowBuilder.CloseComponent();
                    } ) );
                    categoryBuilder.CloseComponent();

                    categoryBuilder.OpenComponent<Row>( 52 );
                    categoryBuilder.AddComponentParameter( 53, "Title", "Network Path" );
                    categoryBuilder.AddAttribute( 54, "ChildContent", (RenderFragment)( rowBuilder =>
                    {
                        rowBuilder.OpenComponent<TelerikTextBox>( 55 );
                        // The path is stored exactly as typed; this pane neither trims nor checks
                        // it.
                        rowBuilder.AddComponentParameter( 56, "Value", _providerSettings.NetworkRootPath );
                        rowBuilder.AddComponentParameter( 57, "ValueChanged",
                            EventCallback.Factory.Create<string>( this, ( string value ) => { _providerSettings.NetworkRootPath = value; } ) );
                        rowBuilder.AddComponentParameter( 58, "ValueExpression",
                            (Expression<Func<string>>)( () => _providerSettings.NetworkRootPath ) );
                        rowBuilder.CloseComponent();
                    } ) );
                    categoryBuilder.CloseComponent();
                } ) );
                listBuilder.CloseComponent();
            } ) );
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// The toolbar holds, in order, a title icon, a save button, a test button, a separator and
        /// a help button.
        /// </summary>
        private void BuildToolbarContent( RenderTreeBuilder builder )
        {
            builder.OpenComponent<ToolBarTemplateItem>( 5 );
            builder.AddAttribute( 6, "ChildContent", (RenderFragment)( itemBuilder =>
            {
                itemBuilder.AddMarkupContent( 7, "<div class=\"toolbar-title\"><i class=\"fa far fa-folder-tree\"></i></div>" );
            } ) );
            builder.CloseComponent();

            builder.OpenComponent<ToolBarButton>( 9 );
            // Only the save button has an Enabled parameter, so it follows the base pane's
            // IsSaveEnabled; the other buttons are always clickable.
            builder.AddComponentParameter( 10, "Enabled", IsSaveEnabled );
            // Wrapping the method in Func<Task> selects the async callback overload, so the click
            // awaits the whole save.
            builder.AddComponentParameter( 11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>( this, new Func<Task>( OnSaveChanges ) ) );
            builder.AddComponentParameter( 12, "Title", "Save Changes" );
            builder.AddAttribute( 13, "ChildContent", (RenderFragment)( buttonBuilder =>
            {
                buttonBuilder.AddMarkupContent( 14, "<i class=\"fa far fa-floppy-disk\"></i>" );
            } ) );
            builder.CloseComponent();

            builder.OpenComponent<ToolBarButton>( 16 );
            builder.AddComponentParameter( 17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>( this, new Func<Task>( OnTest ) ) );
            builder.AddComponentParameter( 18, "Title", "Test Connection" );
            builder.AddAttribute( 19, "ChildContent", (RenderFragment)( buttonBuilder =>
            {
                buttonBuilder.AddMarkupContent( 20, "<i class=\"fa far fa-check\"></i> Test Connection" );
            } ) );
            builder.CloseComponent();

            builder.OpenComponent<ToolBarSeparator>( 22 );
            builder.CloseComponent();

            builder.OpenComponent<ToolBarButton>( 24 );
            builder.AddComponentParameter( 25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>( this, new Func<Task>( LaunchHelp ) ) );
            builder.AddAttribute( 26, "ChildContent", (RenderFragment)( buttonBuilder =>
            {
                buttonBuilder.AddMarkupContent( 27, "<i class=\"fa far fa-question\"></i>" );
            } ) );
            builder.CloseComponent();
        }

        /// <summary>
        /// Passes the constant help address to the base pane's OnLaunchHelp, giving the button a
        /// parameterless method to bind.
        /// </summary>
        private async Task LaunchHelp()
        {
            await OnLaunchHelp( HelpUrl );
        }
    }
}
