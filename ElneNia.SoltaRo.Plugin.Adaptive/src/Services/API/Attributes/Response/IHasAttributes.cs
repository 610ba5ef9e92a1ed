/*
 * Shape shared by response items that expose an integer Id, a list of AIAttribute entries and an
 * uncategorized flag.
 */
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Response;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Attributes.Response
{
    public interface IHasAttributes
    {
        int Id { get; }
        List<Shared.Response.AIAttribute> Attributes { get; }
        bool IsUncategorized { get; }
    }
}
