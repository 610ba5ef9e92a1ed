/*
 * Renders a fixed notice telling the user that the application configuration is incomplete and
 * that an administrator must finish it before they go on.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using ElneNia.SoltaRo.Web.Common.UI.Notification;

namespace ElneNia.SoltaRo.WebApp.UI.Journals
{
    public class AppConfigurationIncompleteView : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The whole notice is one static markup block at sequence 0, so the rendered output is
            // identical on every render; the \r\n and spaces inside the string are emitted as
            // literal whitespace.
            builder.AddMarkupContent(0,
                "<div Id=\"journal_summary_container\" class=\"journal-summary-container\">" +
                "<div class=\"descriptors-header\">" +
                "<div class=\"descriptors-title\">\r\n            Application Configurations is not Complete\r\n        </div>\r\n\r\n        " +
                "<div class=\"descriptors-item\">\r\n            Please have an administrator complete the SoltaRo application configuration before proceeding.\r\n        </div>" +
                "</div></div>");
        }

        [Parameter]
        public Func<string, Task> GoNavigate { get; set; }

        [Inject]
        IDialogService _dialogService { get; set; }
        [Inject]
        IUserNotifyService _notificationService { get; set; }
    }
}
