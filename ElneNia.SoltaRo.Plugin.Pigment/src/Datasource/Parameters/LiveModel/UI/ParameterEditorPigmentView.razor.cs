/*
 * A Blazor parameter editor built in code. It shows a loading indicator, a single-selection
 * dimension drop-down tree bound to DimensionTreeItems, and a multi-selection item tree bound to
 * MemberTreeSource. OnInitializedAsync opens a Pigment API client from the stored connection and
 * reports any failure through NotificationService. Whether it succeeds or fails, it then hides the
 * loader and asks for a re-render.
 */
#region

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel.UI;
using ElneNia.SoltaRo.Plugin.Pigment.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Pigment.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Pigment.Services.API;
using ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;
using Telerik.Blazor.Components;

#endregion

namespace ElneNia.SoltaRo.Plugin.Pigment.Datasource.Parameters.LiveModel.UI;

public class ParameterEditorPigmentView : ParameterEditorBase
{
	/// <summary>
	/// Set once in OnInitializedAsync. It stays null when no Pigment connection is stored or
	/// connecting fails.
	/// </summary>
	private IPigmentAPI _api;
	public bool LoadingVisible { get; set; }
	public List<SelectionViewModel> DimensionTreeItems { get; set; }
	public List<SelectionViewModel> MemberTreeSource { get; set; }
	public string InitialDimensionTreeValue { get; set; }
	public List<string> InitialDimensionTreeSelection { get; set; } = new();

	public static string Name = "Pigment Dimension";

	/// <summary>
	/// The sequence numbers 0 to 17 must stay fixed and increasing for each call site, because
	/// Blazor's diffing matches render frames between renders by these numbers.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<TelerikLoaderContainer>(0);
		builder.AddComponentParameter(1, "Visible", LoadingVisible);
		builder.CloseComponent();
		builder.AddMarkupContent(2, "\r\n");
		builder.AddMarkupContent(3, "<div class=\"parameter-value-label\">Dimension</div>\r\n\r\n");
		builder.OpenComponent<TreeDropDown>(4);
		builder.AddComponentParameter(5, "Items", DimensionTreeItems);
		builder.AddComponentParameter(6, "IsSearchable", false);
		builder.AddComponentParameter(7, "Value", InitialDimensionTreeValue);
		// Creating the callback with this as receiver makes Blazor re-render this component after
		// the handler runs.
		builder.AddComponentParameter(8, "OnSelectionChange",
			EventCallback.Factory.Create<List<SelectionViewModel>>(this, DimensionTreeSelectionChange));
		builder.AddComponentParameter(9, "OnLoadVirtualItems", new Action<SelectionViewModel>(DimensionTreeLoadVirtual));
		builder.AddComponentParameter(10, "SelectedPaths", InitialDimensionTreeSelection);
		// The dimension tree allows one selection, while the item tree below allows several.
		builder.AddComponentParameter(11, "SelectionMode", TreeSelectionModeEnum.Single);
		builder.CloseComponent();
		builder.AddMarkupContent(12, "\r\n\r\n");
		builder.AddMarkupContent(13, "<div class=\"parameter-value-label\">Items</div>\r\n");
		builder.OpenComponent<SearchableTree>(14);
		builder.AddComponentParameter(15, "Items", MemberTreeSource);
		builder.AddComponentParameter(16, "SelectionMode", TreeSelectionModeEnum.Multiple);
		builder.AddComponentParameter(17, "IsIndeterminate", false);
		builder.CloseComponent();
	}

	protected override async Task OnInitializedAsync()
	{
		try
		{
			try
			{
				// Any exception from the connection lookup or from Connect is replaced by one with
				// a fixed message. The outer catch then shows that message.
				try
				{
					_api =
						StoredConnectionService.GetConnection<PigmentStoredConnection>()?
							.Connect(Logger, HarLoggingFactory);
				}
				catch
				{
					throw new Exception("Unable to connect to Pigment");
				}

				// When no connection is stored, the null-conditional call yields null instead of
				// throwing, so that case is caught here.
				if (_api == null)
				{
					throw new Exception("A connection to Pigment is required.");
				}

				LoadingVisible = true;

				await Task.Run(async () =>
				{
					return;
				});
			}
			catch (Exception exception)
			{
				// The error is shown to the user and not rethrown, so the component still finishes
				// initializing and renders.
				NotificationService.ShowError(exception);
			}
		}
		finally
		{
			// The finally block runs on both success and failure, so the loader is always hidden.
			// InvokeAsync runs StateHasChanged on the renderer's synchronization context.
			LoadingVisible = false;
			await InvokeAsync(StateHasChanged);
		}
	}

	public void DimensionTreeSelectionChange(List<SelectionViewModel> selectedItems)
	{
	}
	
	public void DimensionTreeLoadVirtual(SelectionViewModel item)
	{
	}

	public override IParameterValueModel GetParameterValueModel()
	{
		return new PigmentValueModel("TODO");
	}
}
