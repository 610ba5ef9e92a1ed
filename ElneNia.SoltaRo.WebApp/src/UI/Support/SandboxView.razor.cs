/*
 * Declares a component class that adds nothing to ComponentBase: no markup, parameters or members.
 */
using Microsoft.AspNetCore.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Support;

public class SandboxView : ComponentBase
{
}
