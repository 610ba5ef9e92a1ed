/*
 * Renders the email options section of a job's distribution editor, building the Blazor render
 * tree by hand instead of from markup. Each field reads its starting value from the StorageBag
 * property bag and writes every change straight back through an EventCallback, so the bag is where
 * these email settings live. Cc, Bcc, From, Priority and Combine Key rows get the "hidden" class
 * unless ShowMoreEmail is set, and OnInitialized sets it when any of them already holds a value.
 * After the first render the component registers a .NET reference with JavaScript under a
 * per-instance id, so script can call LoadMessageTemplate and SaveMessageTemplate; Dispose
 * unregisters it.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using MudBlazor;
using Telerik.Blazor.Components;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.Utils.Static;
using PropertyList = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Distribution.DistributionEditors
{
	public class EmailEditor : ComponentBase, IDisposable
	{
		/// <summary>
		/// Filled by a reference capture when the subject editor renders, and used by
		/// LoadMessageTemplate; it is null until that render.
		/// </summary>
		private PillEditor _pillEditorSubject;
		/// <summary>
		/// Captured from the full-size body editor in the last row; LoadMessageTemplate writes the
		/// template body into it.
		/// </summary>
		private PillEditor _pillEditorBody;
		/// <summary>
		/// Created at most once, on the first render, and disposed in Dispose.
		/// </summary>
		private DotNetObjectReference<EmailEditor> _dotNetObjectReference;
		/// <summary>
		/// Passed to the body PillEditor and to both JavaScript register and remove calls, so
		/// script can tell this editor instance apart from others on the page.
		/// </summary>
		private string _editorInstanceId = Utility.CreateId();

		[Parameter]
		public ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.JobModelRw Job { get; set; }

		[Parameter]
		public bool IsDataCollection { get; set; }

		[Parameter]
		public PropertyStorageBag StorageBag { get; set; }

		[Parameter]
		public string DistributionViewKey { get; set; }

		public bool ShowMoreEmail { get; set; }

		/// <summary>
		/// Arrow points up while the extra fields are shown and down while they are hidden.
		/// </summary>
		public string ShowMoreEmailIcon
		{
			get
			{
				if (ShowMoreEmail)
				{
					return "k-icon fa far fa-angles-up";
				}
				return "k-icon fa far fa-angles-down";
			}
		}

		[Parameter]
		public bool PillMode { get; set; } = true;

		[Inject]
		private IJSRuntime _jsRuntime { get; set; }

		[Inject]
		private IUserNotifyService _notificationService { get; set; }

		[Inject]
		private IDialogService _dialogService { get; set; }

		[Inject]
		private IMessageTemplateRepositoryService _messageTemplateRepositoryService { get; set; }

		/// <summary>
		/// False unless the job's destination types include the email distributor. Otherwise the
		/// stored "AllowCombineFiles" text decides: bool.TryParse accepts "True" or "true", and a
		/// missing or unparsable value gives false.
		/// </summary>
		public bool AllowCombineFiles
		{
			get
			{
				if (!Job.DestinationTypes.Contains(EmailDistributor.DistributorID))
				{
					return false;
				}
				bool value;
				if (bool.TryParse(StorageBag.GetProperty("AllowCombineFiles", ""), out value))
				{
					return value;
				}
				return false;
			}
		}

		/// <summary>
		/// Defaults to true: only the exact text "False", which the setter writes, turns it off. An
		/// empty or missing property reads as true, and so does a lowercase "false".
		/// </summary>
		public bool EmailAttachFiles
		{
			get
			{
				return StorageBag.GetProperty("AttachFiles", "") != false.ToString();
			}
			set
			{
				StorageBag.SetProperty("AttachFiles", value.ToString());
			}
		}

		/// <summary>
		/// Wraps all the email rows in a single "Email Options" category whose content comes from
		/// BuildEmailOptions.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<PropertyList.Category>(0);
			builder.AddComponentParameter(1, "Title", "Email Options");
			builder.AddAttribute(2, "ChildContent", (RenderFragment)BuildEmailOptions);
			builder.CloseComponent();
		}

		/// <summary>
		/// Each row uses its own fixed block of ten sequence numbers, so the renderer still matches
		/// rows across renders when the Attachments row is left out.
		/// </summary>
		private void BuildEmailOptions(RenderTreeBuilder builder)
		{
			string hiddenClass = ShowMoreEmail ? "" : "hidden";

			// The Attachments row is only offered when the editor is not in data-collection mode.
			if (!IsDataCollection)
			{
				builder.OpenComponent<PropertyList.Row>(0);
				builder.AddComponentParameter(1, "Title", "Attachments");
				builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
				{
					content.OpenComponent<TelerikCheckBox<bool>>(0);
					content.AddComponentParameter(1, "Id", "includeEmailAttachments");
					content.AddComponentParameter(2, "Value", EmailAttachFiles);
					content.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => EmailAttachFiles = value));
					content.AddComponentParameter(4, "ValueExpression", (Expression<Func<bool>>)(() => EmailAttachFiles));
					content.CloseComponent();
					content.AddMarkupContent(5, "<label for=\"includeEmailAttachments\">Include Attachments</label>");
				}));
				builder.CloseComponent();
			}

			builder.OpenComponent<PropertyList.Row>(10);
			builder.AddComponentParameter(11, "Title", "To");
			builder.AddComponentParameter(12, "AdditionalValueClass", "tinymce-container");
			builder.AddAttribute(13, "ChildContent", SlimPillEditor("EmailTo", null));
			// The toggle flips ShowMoreEmail. Because the callback is created with this component
			// as its receiver, the component re-renders, which recomputes hiddenClass and the
			// icon.
			builder.AddAttribute(14, "CommandContent", (RenderFragment)(command =>
			{
				command.OpenComponent<TelerikToggleButton>(0);
				command.AddComponentParameter(1, "FillMode", "flat");
				command.AddComponentParameter(2, "Title", "Show More Fields");
				command.AddComponentParameter(3, "Icon", (object)ShowMoreEmailIcon);
				command.AddComponentParameter(4, "Selected", ShowMoreEmail);
				command.AddComponentParameter(5, "SelectedChanged", EventCallback.Factory.Create<bool>(this, value => ShowMoreEmail = value));
				command.CloseComponent();
			}));
			builder.CloseComponent();

			builder.OpenComponent<PropertyList.Row>(20);
			builder.AddComponentParameter(21, "Title", "Cc");
			builder.AddComponentParameter(22, "AdditionalClass", hiddenClass);
			builder.AddComponentParameter(23, "AdditionalValueClass", "tinymce-container");
			builder.AddAttribute(24, "ChildContent", SlimPillEditor("EmailCC", null));
			builder.CloseComponent();

			builder.OpenComponent<PropertyList.Row>(30);
			builder.AddComponentParameter(31, "Title", "Bcc");
			builder.AddComponentParameter(32, "AdditionalClass", hiddenClass);
			builder.AddComponentParameter(33, "AdditionalValueClass", "tinymce-container");
			builder.AddAttribute(34, "ChildContent", SlimPillEditor("EmailBCC", null));
			builder.CloseComponent();

			builder.OpenComponent<PropertyList.Row>(40);
			builder.AddComponentParameter(41, "Title", "From");
			builder.AddComponentParameter(42, "AdditionalClass", hiddenClass);
			builder.AddComponentParameter(43, "AdditionalValueClass", "tinymce-container");
			builder.AddAttribute(44, "ChildContent", SlimPillEditor("EmailFrom", null));
			builder.CloseComponent();

			builder.OpenComponent<PropertyList.Row>(50);
			builder.AddComponentParameter(51, "Title", "Combine Key");
			// Combine Key needs both conditions: the email distributor with combining allowed, and
			// the extra fields expanded.
			builder.AddComponentParameter(52, "AdditionalClass", AllowCombineFiles && ShowMoreEmail ? "" : "hidden");
			builder.AddComponentParameter(53, "AdditionalValueClass", "tinymce-container");
			builder.AddAttribute(54, "ChildContent", SlimPillEditor("CombineKey", null));
			builder.CloseComponent();

			builder.OpenComponent<PropertyList.Row>(60);
			builder.AddComponentParameter(61, "Title", "Priority");
			builder.AddComponentParameter(62, "AdditionalClass", hiddenClass);
			builder.AddAttribute(63, "ChildContent", (RenderFragment)BuildPriority);
			builder.CloseComponent();

			builder.OpenComponent<PropertyList.Row>(70);
			builder.AddComponentParameter(71, "Title", "Subject");
			builder.AddComponentParameter(72, "AdditionalValueClass", "tinymce-container");
			// Only the subject editor passes a capture delegate, because LoadMessageTemplate needs
			// to reach it later.
			builder.AddAttribute(73, "ChildContent", SlimPillEditor("EmailSubject", editor => _pillEditorSubject = (PillEditor)editor));
			builder.CloseComponent();

			// The body is a full editor (SlimMode false), not a slim one. It also receives
			// PillMode and the instance id, and it stores its text under "EmailMessage".
			builder.OpenComponent<PropertyList.Row>(80);
			builder.AddComponentParameter(81, "AdditionalValueClass", "tinymce-container");
			builder.AddAttribute(82, "ChildContent", (RenderFragment)(content =>
			{
				content.OpenComponent<PillEditor>(0);
				content.AddComponentParameter(1, "SlimMode", false);
				content.AddComponentParameter(2, "DistributionViewKey", DistributionViewKey);
				content.AddComponentParameter(3, "PillMode", PillMode);
				content.AddComponentParameter(4, "InitialValue", StorageBag.GetProperty("EmailMessage", ""));
				content.AddComponentParameter(5, "Change", EventCallback.Factory.Create<string>(this, data => StorageBag.SetProperty("EmailMessage", data)));
				content.AddComponentParameter(6, "InstanceId", _editorInstanceId);
				content.AddComponentReferenceCapture(7, editor => _pillEditorBody = (PillEditor)editor);
				content.CloseComponent();
			}));
			builder.CloseComponent();
		}

		/// <summary>
		/// Returns a fragment for a slim PillEditor bound to one bag property: it starts from the
		/// stored value, or empty, and every Change event writes the new text back under the same
		/// name.
		/// </summary>
		private RenderFragment SlimPillEditor(string propertyName, Action<object> captureReference)
		{
			return content =>
			{
				content.OpenComponent<PillEditor>(0);
				content.AddComponentParameter(1, "SlimMode", true);
				content.AddComponentParameter(2, "DistributionViewKey", DistributionViewKey);
				content.AddComponentParameter(3, "InitialValue", StorageBag.GetProperty(propertyName, ""));
				content.AddComponentParameter(4, "Change", EventCallback.Factory.Create<string>(this, data => StorageBag.SetProperty(propertyName, data)));
				// The reference capture is added only when a delegate is given. Otherwise no
				// editor reference is kept.
				if (captureReference != null)
				{
					content.AddComponentReferenceCapture(5, captureReference);
				}
				content.CloseComponent();
			};
		}

		/// <summary>
		/// The stored text is parsed case-insensitively, so "high" matches High. Missing or
		/// unrecognised text falls back to Normal. A selection stores the enum name, such as
		/// "High".
		/// </summary>
		private void BuildPriority(RenderTreeBuilder builder)
		{
			string text = StorageBag.GetProperty("EmailPriority", "");
			DistributionView.EmailPriority priority;
			if (!Enum.TryParse<DistributionView.EmailPriority>(text, true, out priority))
			{
				priority = DistributionView.EmailPriority.Normal;
			}

			builder.OpenComponent<MudRadioGroup<DistributionView.EmailPriority>>(0);
			builder.AddComponentParameter(1, "Class", "editor-radiogroup");
			builder.AddComponentParameter(2, "Value", priority);
			builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<DistributionView.EmailPriority>(this, value => StorageBag.SetProperty("EmailPriority", value.ToString())));
			builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(radios =>
			{
				AddPriorityRadio(radios, 0, DistributionView.EmailPriority.Low, "Low");
				AddPriorityRadio(radios, 10, DistributionView.EmailPriority.Normal, "Normal");
				AddPriorityRadio(radios, 20, DistributionView.EmailPriority.High, "High");
			}));
			builder.CloseComponent();
		}

		/// <summary>
		/// Uses sequence numbers sequence through sequence+3, so callers space the radios ten apart
		/// (0, 10, 20) to keep them from overlapping.
		/// </summary>
		private static void AddPriorityRadio(RenderTreeBuilder builder, int sequence, DistributionView.EmailPriority priority, string label)
		{
			builder.OpenComponent<MudRadio<DistributionView.EmailPriority>>(sequence);
			builder.AddComponentParameter(sequence + 1, "Size", Size.Small);
			builder.AddComponentParameter(sequence + 2, "Value", priority);
			builder.AddComponentParameter(sequence + 3, "ChildContent", (RenderFragment)(content => content.AddContent(0, label)));
			builder.CloseComponent();
		}

		/// <summary>
		/// Starts expanded when Cc, Bcc or From is non-empty, or when a priority other than Normal
		/// is stored. For example, "HIGH" expands the section, while "normal" or an empty value
		/// does not.
		/// </summary>
		protected override void OnInitialized()
		{
			string text = StorageBag.GetProperty("EmailPriority", "");
			bool flag = !string.IsNullOrEmpty(StorageBag.GetProperty("EmailCC", ""));
			flag = flag || !string.IsNullOrEmpty(StorageBag.GetProperty("EmailBCC", ""));
			flag = flag || !string.IsNullOrEmpty(StorageBag.GetProperty("EmailFrom", ""));
			// An empty priority counts as Normal. The comparison lowercases both sides, so any
			// casing of Normal keeps the section collapsed.
			flag = flag || (text != string.Empty && text.ToLower() != DistributionView.EmailPriority.Normal.ToString().ToLower());
			ShowMoreEmail = flag;
		}

		/// <summary>
		/// Registration happens only on the first render. The null check keeps one reference for
		/// the whole life of the component.
		/// </summary>
		protected override async Task OnAfterRenderAsync(bool firstRender)
		{
			if (firstRender)
			{
				if (_dotNetObjectReference == null)
				{
					_dotNetObjectReference = DotNetObjectReference.Create(this);
				}
				await _jsRuntime.InvokeAsync<object>("setDistributionViewDotNetInstance", _dotNetObjectReference, _editorInstanceId);
			}
		}

		/// <summary>
		/// The JavaScript removal call is started without being awaited. Any exception from it or
		/// from disposing the reference is caught and ignored, so Dispose does not throw.
		/// </summary>
		public void Dispose()
		{
			try
			{
				_jsRuntime.InvokeVoidAsync("removeDistributionViewDotNetInstance", _editorInstanceId);
				_dotNetObjectReference?.SafeDispose();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Called from JavaScript. The template dialog returns null when nothing is chosen, and
		/// then the method does nothing. Otherwise it loads the subject and body into the captured
		/// editors and re-renders. This depends on both editors having rendered, and any error is
		/// shown as a notification.
		/// </summary>
		[JSInvokable]
		public async Task LoadMessageTemplate()
		{
			try
			{
				MessageTemplateItem messageTemplateItem = await PillEditor.LoadMessageTemplate(_dialogService);
				if (messageTemplateItem == null)
				{
					return;
				}
				_pillEditorSubject.LoadTemplate(messageTemplateItem.Subject);
				_pillEditorBody.LoadTemplate(messageTemplateItem.Body);
				StateHasChanged();
			}
			catch (Exception ex)
			{
				_notificationService.ShowError(ex);
			}
		}

		/// <summary>
		/// Called from JavaScript. It saves the subject and body as last stored in the bag, meaning
		/// the values the editors most recently reported through Change, not text read from the
		/// editors themselves. Errors are shown as a notification.
		/// </summary>
		[JSInvokable]
		public async Task SaveMessageTemplate()
		{
			try
			{
				await PillEditor.SaveMessageTemplate(_notificationService, _messageTemplateRepositoryService, StorageBag.GetProperty("EmailSubject", ""), StorageBag.GetProperty("EmailMessage", ""));
			}
			catch (Exception ex)
			{
				_notificationService.ShowError(ex);
			}
		}
	}
}
