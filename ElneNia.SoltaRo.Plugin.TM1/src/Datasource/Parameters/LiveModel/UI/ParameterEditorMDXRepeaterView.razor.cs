/*
 * Blazor editor code for a parameter that repeats an MDX query against a TM1 system once per value
 * of another parameter. When parameters are set, it offers the stored TM1 connections as systems
 * and every other parameter as the source. OnInitialized fills the fields from an existing
 * MDXRepeaterValueModel. GetParameterValueModel validates the fields and builds a new model, and
 * TestQuery runs a temporary model to report list counts. Errors are shown through
 * NotificationService, but GetParameterValueModel throws them to its caller.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel.UI;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ElneNia.Utils.Static.LinqExtensions;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.LiveModel.UI
{
	public partial class ParameterEditorMDXRepeaterView : ParameterEditorBase
	{
		protected IEnumerable<PASystemName> Systems { get; set; }
		protected IEnumerable<IParameterValue> SourceItems { get; set; }

		protected string SelectedSource { get; set; }
		protected string SelectedSystem { get; set; }
		protected string AliasValue { get; set; }
		protected string MDXQuery { get; set; }

		public bool LoadingVisible { get; set; }

		public bool TestEnabled
		{
			get
			{
				// Requires the same three fields that TestQuery and GetParameterValueModel check;
				// the alias is optional.
				return !string.IsNullOrEmpty(SelectedSystem) &&
					!string.IsNullOrEmpty(MDXQuery) &&
					!string.IsNullOrEmpty(SelectedSource);
			}
		}

		protected override void OnParametersSet()
		{
			try
			{
				// With no TM1 connections, Systems keeps whatever value it already had.
				if (StoredConnectionService.HasConnections<TM1StoredConnection>())
				{
					Systems = StoredConnectionService.GetConnections<TM1StoredConnection>(true)
						.Select(x => new PASystemName
						{
							FriendlyName = x.FriendlyName,
							SystemName = x.System
						});
				}
				// Leaves out the parameter being edited so it cannot be picked as its own source.
				SourceItems = ParameterList.Where(x => x.Name != ParameterName);
			}
			catch (Exception e)
			{
				NotificationService.ShowError(e);
			}
		}

		protected override void OnInitialized()
		{
			try
			{
				// If ParameterValue is null or another model type, every field stays unset.
				if (ParameterValue is MDXRepeaterValueModel model)
				{
					SelectedSystem = model.ServerName;
					SelectedSource = model.RepeatParameter;
					AliasValue = model.Alias;
					MDXQuery = model.MDXQuery;
				}
			}
			catch (Exception e)
			{
				NotificationService.ShowError(e);
			}
		}

		public override IParameterValueModel GetParameterValueModel()
		{
			if (string.IsNullOrEmpty(SelectedSystem))
			{
				throw new Exception("Missing required System");
			}
			if (string.IsNullOrEmpty(MDXQuery))
			{
				throw new Exception("Missing required MDX Statement");
			}
			if (string.IsNullOrEmpty(SelectedSource))
			{
				throw new Exception("Missing required Source Parameter");
			}
			// AliasValue is not validated and may be passed as null or empty.
			return new MDXRepeaterValueModel(SelectedSystem, MDXQuery, AliasValue, SelectedSource);
		}

		public async Task TestQuery()
		{
			try
			{
				if (!string.IsNullOrEmpty(SelectedSystem) &&
					!string.IsNullOrEmpty(MDXQuery) &&
					!string.IsNullOrEmpty(SelectedSource))
				{
					LoadingVisible = true;
					var valueModel = new MDXRepeaterValueModel(SelectedSystem, MDXQuery, AliasValue, SelectedSource);
					var items = await valueModel.GetCycleJobItems(pluginServiceProviderHost, SourceItems.ToList());

					// Fetches every list concurrently and totals their sizes, so lists of 3 and 5
					// elements give a count of 8.
					int count = (await Task.WhenAll(items.Select(x => x.GetItems(pluginServiceProviderHost)))).Sum(x => x.Count);

					StringBuilder sb = new StringBuilder();
					sb.AppendLine($"Repeater returned {items.Count} lists with a combined total of {count} elements.");
					if (items.Any())
					{
						// The first list is fetched again here to show its elements as a sample.
						var firstItem = await items.First().GetItems(pluginServiceProviderHost);
						sb.AppendLine($"The first list contains elements: {firstItem.ToDelimitedList(", ")}.");
					}

					var message = sb.ToString();
					await NotificationService.ShowAlert("Parameter Elements", message);
				}
			}
			catch (Exception e)
			{
				NotificationService.ShowError(new Exception("Error testing query", e));
			}
			finally
			{
				// Runs even when a required field is empty and nothing was queried.
				LoadingVisible = false;
			}
		}
	}
}
