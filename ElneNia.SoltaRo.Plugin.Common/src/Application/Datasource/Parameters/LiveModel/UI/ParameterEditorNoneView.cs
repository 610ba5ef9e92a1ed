/*
 * Editor for the None parameter type. The empty overrides mean it draws no markup and does no
 * setup, and it always hands back a new NoneValueModel as its value.
 */
using Microsoft.AspNetCore.Components.Rendering;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel.UI;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel.UI;

public class ParameterEditorNoneView : ParameterEditorBase
{
    public static string Name = "None";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
    }

    protected override void OnInitialized()
    {
    }

    public override IParameterValueModel GetParameterValueModel()
    {
        return new NoneValueModel();
    }
}
