/*
 * Edits a schedule trigger's type (single run or recurring) and cron frequency inside a MudBlazor
 * dialog. On first render a JavaScript cron widget gets a .NET object reference and the current
 * frequency. The widget calls InvokeSetCron with each edited expression, which stores it and
 * revalidates it with Cronos. Switching schedule type or leaving advanced mode sets a flag so the
 * next render redraws the widget.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.Utils;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ScheduleTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using Telerik.Blazor.Components;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.DesignMode.TriggerViews
{
	public partial class ScheduleTriggerEditorView : ComponentBase, IDisposable
	{

		private DotNetObjectReference<ScheduleTriggerEditorView> _dotNetObjectReference;
		/// <summary>
		/// Redraw request for the JS widget, consumed and cleared by the next OnAfterRenderAsync
		/// because JS interop runs only after rendering.
		/// </summary>
		private bool _reRenderCronComponent = false;

		[CascadingParameter]
		private IMudDialogInstance MudDialog { get; set; }

		[Parameter]
		public ScheduleTrigger TriggerModel { get; set; }

		[Parameter]
		public DataCollectionProjectModelRw CollectionProject { get; set; }

		[Inject]
		private IJSRuntime _jsRuntime { get; set; }
		[Inject]
		private IUserNotifyService _notificationService { get; set; }

		public bool IsReoccurringSchedule
		{
			get => TriggerModel.ScheduleType == ScheduleTypeEnum.Recurring;
			set {
				// Changing the type also asks for a widget redraw.
				TriggerModel.ScheduleType = value ? ScheduleTypeEnum.Recurring : ScheduleTypeEnum.SingleRun;
				_reRenderCronComponent = true;
			}
		}

		public bool FrequencyValid { get; set; }

		public string CronId
		{
			get
			{
				// StorageId 42 gives "cron_42", the key every JS call uses to find this trigger's
				// widget.
				return "cron_" + TriggerModel.StorageId;
			}
		}

		protected override Task OnParametersSetAsync()
		{
			try
			{
				// Revalidates on every parameter set so FrequencyValid matches the incoming model.
				ValidateCronSyntax();
				base.OnInitialized();
			}
			catch (Exception ex)
			{
				_notificationService.ShowError(ex);
			}

			return base.OnParametersSetAsync();
		}

		protected override async Task OnAfterRenderAsync(bool firstRender)
		{
			try
			{
				if (firstRender)
				{
					if (string.IsNullOrEmpty(TriggerModel.Frequency))
					{
						// Cron for minute 0, hour 8, every day, set before the widget is first
						// drawn.
						TriggerModel.Frequency = "0 8 * * *";
					}
					// The reference is registered before rendering so the widget can call
					// InvokeSetCron.
					_dotNetObjectReference = DotNetObjectReference.Create(this);
					await _jsRuntime.InvokeAsync<object>(
						"setCronDotNetInstance", CronId, _dotNetObjectReference);
					await _jsRuntime.InvokeVoidAsync(
						"renderCronComponent", CronId, TriggerModel.Frequency);
				}

				if (_reRenderCronComponent)
				{
					_reRenderCronComponent = false;
					await _jsRuntime.InvokeVoidAsync(
						"renderCronComponent", CronId, TriggerModel.Frequency);
				}
			}
			catch (Exception ex)
			{
				_notificationService.ShowError(ex);
			}
		}

		private void OnToggleScheduleType()
		{
			IsReoccurringSchedule = !IsReoccurringSchedule;
			StateHasChanged();
		}

		private Task OnToggleCronMode()
		{
			try
			{
				TriggerModel.FrequencyAdvancedMode = !TriggerModel.FrequencyAdvancedMode;
				// Entering advanced mode revalidates the typed text; leaving it redraws the widget
				// from the current frequency.
				if (TriggerModel.FrequencyAdvancedMode)
				{
					ValidateCronSyntax();
				}
				else
				{
					_reRenderCronComponent = true;
				}
				StateHasChanged();
			}
			catch (Exception ex)
			{
				_notificationService.ShowError(ex);
			}
			return Task.CompletedTask;
		}

		private void ValidateCronSyntax()
		{
			try
			{
				// Any parse exception, null input included, marks the frequency invalid instead of
				// propagating.
				var result = Cronos.CronExpression.Parse(TriggerModel.Frequency);
				this.FrequencyValid = true;
			}
			catch (Exception)
			{
				this.FrequencyValid = false;
			}
		}

		private async Task OnShowCronExamples()
		{
			await _jsRuntime.LaunchNewTab("https://crontab.guru/examples.html");
		}

		[JSInvokable]
		public Task InvokeSetCron(string cron)
		{
			try
			{
				TriggerModel.Frequency = cron;
				ValidateCronSyntax();
				// Needed because this call arrives from JavaScript, outside Blazor's own event
				// handling.
				StateHasChanged();
			}
			catch (Exception ex)
			{
				_notificationService.ShowError(ex);
			}
			return Task.CompletedTask;
		}

		private void OnOK()
		{
			// Edits were applied directly to TriggerModel, so the dialog only returns true.
			MudDialog.Close(DialogResult.Ok(true));
		}

		public void Dispose()
		{
			// Null when the first render never ran.
			_dotNetObjectReference?.SafeDispose();
		}
	}
}
