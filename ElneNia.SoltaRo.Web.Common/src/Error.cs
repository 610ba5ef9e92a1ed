using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Web.Common.UI.Notification;

namespace ElneNia.SoltaRo.Web.Common.UI;

/// <summary>
/// Error boundary around a part of a page: an exception thrown while its content renders is
/// logged and shown through IUserNotifyService (when one is registered), and the content is
/// replaced by a short error message instead of taking down the circuit.
/// </summary>
public class Error : ErrorBoundaryBase
{
    [Inject]
    private IServiceProvider ServiceProvider { get; set; }

    protected override Task OnErrorAsync(Exception exception)
    {
        ServiceProvider.GetService<ILogger<Error>>()?.LogError(exception, "Unhandled error in a component");
        ServiceProvider.GetService<IUserNotifyService>()?.ShowError(exception);
        return Task.CompletedTask;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (CurrentException is null)
        {
            builder.AddContent(0, ChildContent);
            return;
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "blazor-error-boundary");
        builder.AddContent(3, ErrorContent ?? (RenderFragment<Exception>)(ex => b => b.AddContent(4, "An error has occurred: " + ex.Message)), CurrentException);
        builder.CloseElement();
    }
}
