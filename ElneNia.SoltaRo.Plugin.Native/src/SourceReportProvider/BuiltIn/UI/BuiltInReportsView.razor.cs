/*
 * Administration pane for the built-in report provider. It loads that provider's settings for the
 * given InstanceId and renders a toolbar plus a property list for editing the enabled flag and the
 * display name. Edits write straight into the loaded settings object. Saving, testing, help
 * launching, the loader and the save button's enabled state come from the base pane's members. The
 * render tree is built by hand, with sequence numbers continuing from BuildRenderTree into
 * BuildToolbarContent and back, so they count upward without reuse.
 */
using Microsoft.AspNetCore.Components;
using Telerik.Blazor.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;
using ElneNia.SoltaRo.Web.Common.UI.Controls;
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.Native.SourceReportProvider.BuiltIn.UI
{
    public class BuiltInReportsView : ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.UI.BaseReportProviderAdministrationPane
    {
        /// <summary>
        /// Passed to OnLaunchHelp when the help toolbar button is clicked.
        /// </summary>
        private const string HelpUrl = "https://docs.elnenia.example/soltaro/docs/reportworq-drive";

        /// <summary>
        /// Typed reference to the settings loaded in OnInitializedAsync. The same object is
        /// assigned to the base field, so edits made through this reference reach the base pane.
        /// </summary>
        protected BuiltInReportProviderSettings _providerSettings;
        /// <summary>
        /// Selects which stored provider settings to load. It is read only during initialization,
        /// so a later change to this parameter does not reload the settings.
        /// </summary>
        [Parameter]
        public string InstanceId { get; set; }

        /// <summary>
        /// The settings are loaded and assigned to _baseProviderSettings before the base
        /// initializer is awaited, so the base runs with them already in place.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            _providerSettings = _sourceReportRepositoryService.GetSourceReportProviderSettings<BuiltInReportProviderSettings>(InstanceId);
            _baseProviderSettings = _providerSettings;
            await base.OnInitializedAsync();
        }

        /// <summary>
        /// The loader overlay's visibility follows LoadingVisible from the base pane.
        /// </summary>
        protected override void BuildRenderTree( RenderTreeBuilder builder )
        {
            builder.OpenComponent<TelerikLoaderContainer>( 0 );
            builder.AddComponentParameter( 1, "Visible", LoadingVisible );
            builder.CloseComponent();
            builder.AddMarkupContent( 2, "\r\n" );

            // Sequence numbers 5 to 27 are used inside BuildToolbarContent, so the main tree
            // resumes at 28 and keeps numbering in source order.
            builder.OpenComponent<TelerikToolBar>( 3 );
            builder.AddAttribute( 4, "ChildContent", (RenderFragment)BuildToolbarContent );
            builder.CloseComponent();
            builder.AddMarkupContent( 28, "\r\n" );

            builder.OpenElement( 29, "div" );
            builder.AddAttribute( 30, "class", "administration-scrollable-body" );
            builder.OpenComponent<PropertyList>( 31 );
            builder.AddComponentParameter( 32, "Width", "800px" );
            // The nested fragments build one category with two rows. Each lambda receives its own
            // builder, and every Open call is matched by a Close on that same builder.
            builder.AddAttribute( 33, "ChildContent", (RenderFragment)( listBuilder =>
            {
                listBuilder.OpenComponent<Category>( 34 );
                listBuilder.AddComponentParameter( 35, "Title", "Report Provider Settings" );
                listBuilder.AddAttribute( 36, "ChildContent", (RenderFragment)( categoryBuilder =>
                {
                    categoryBuilder.OpenComponent<Row>( 37 );
                    categoryBuilder.AddAttribute( 38, "ChildContent", (RenderFragment)( rowBuilder =>
                    {
                        // The checkbox is bound by hand: Value supplies the current flag, and the
                        // ValueChanged callback writes the new value back. Creating the callback
                        // with this as receiver makes this component re-render after the change.
                        rowBuilder.OpenComponent<CheckboxWithLabel>( 39 );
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
                    categoryBuilder.AddMarkupContent( 44, "\r\n            " );

                    categoryBuilder.OpenComponent<Row>( 45 );
                    categoryBuilder.AddComponentParameter( 46, "Title", "Report Provider Name" );
                    categoryBuilder.AddAttribute( 47, "ChildContent", (RenderFragment)( rowBuilder =>
                    {
                        rowBuilder.OpenComponent<TelerikTextBox>( 48 );
                        rowBuilder.AddComponentParameter( 49, "Value", _providerSettings.RootDisplayName );
                        rowBuilder.AddComponentParameter( 50, "ValueChanged",
                            EventCallback.Factory.Create<string>( this, ( string value ) => { _providerSettings.RootDisplayName = value; } ) );
                        // ValueExpression identifies the bound property for form validation. A
                        // Blazor input expects it when Value and ValueChanged are set separately
                        // rather than through bind.
                        rowBuilder.AddComponentParameter( 51, "ValueExpression",
                            (Expression<Func<string>>)( () => _providerSettings.RootDisplayName ) );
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
        /// Supplied as the toolbar's ChildContent fragment. It renders the title image, then the
        /// save, test and help buttons, with a separator before help.
        /// </summary>
        private void BuildToolbarContent( RenderTreeBuilder builder )
        {
            builder.OpenComponent<ToolBarTemplateItem>( 5 );
            builder.AddAttribute( 6, "ChildContent", (RenderFragment)( itemBuilder =>
            {
                itemBuilder.AddMarkupContent( 7, "<div class=\"toolbar-title\"><img src=\"images/administration/soltaro.png\"></div>" );
            } ) );
            builder.CloseComponent();
            builder.AddMarkupContent( 8, "\r\n\r\n    " );

            builder.OpenComponent<ToolBarButton>( 9 );
            // The save button's enabled state follows IsSaveEnabled from the base pane, while the
            // test and help buttons set no Enabled parameter.
            builder.AddComponentParameter( 10, "Enabled", IsSaveEnabled );
            // Wrapping the method in Func<Task> lets the click callback await OnSaveChanges and
            // re-render this component when it completes.
            builder.AddComponentParameter( 11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>( this, new Func<Task>( OnSaveChanges ) ) );
            builder.AddComponentParameter( 12, "Title", "Save Changes" );
            builder.AddAttribute( 13, "ChildContent", (RenderFragment)( buttonBuilder =>
            {
                buttonBuilder.AddMarkupContent( 14, "<i class=\"fa far fa-floppy-disk\"></i>" );
            } ) );
            builder.CloseComponent();
            builder.AddMarkupContent( 15, "\r\n    " );

            builder.OpenComponent<ToolBarButton>( 16 );
            builder.AddComponentParameter( 17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>( this, new Func<Task>( OnTest ) ) );
            builder.AddComponentParameter( 18, "Title", "Test Connection" );
            builder.AddAttribute( 19, "ChildContent", (RenderFragment)( buttonBuilder =>
            {
                buttonBuilder.AddMarkupContent( 20, "<i class=\"fa far fa-check\"></i> Test Connection" );
            } ) );
            builder.CloseComponent();
            builder.AddMarkupContent( 21, "\r\n\r\n    " );

            builder.OpenComponent<ToolBarSeparator>( 22 );
            builder.CloseComponent();
            builder.AddMarkupContent( 23, "\r\n    " );

            builder.OpenComponent<ToolBarButton>( 24 );
            builder.AddComponentParameter( 25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>( this, new Func<Task>( LaunchHelp ) ) );
            builder.AddAttribute( 26, "ChildContent", (RenderFragment)( buttonBuilder =>
            {
                buttonBuilder.AddMarkupContent( 27, "<i class=\"fa far fa-question\"></i>" );
            } ) );
            builder.CloseComponent();
        }

        /// <summary>
        /// Adapts the parameterless click handler to OnLaunchHelp, which takes the help address.
        /// </summary>
        private async Task LaunchHelp()
        {
            await OnLaunchHelp( HelpUrl );
        }
    }
}
