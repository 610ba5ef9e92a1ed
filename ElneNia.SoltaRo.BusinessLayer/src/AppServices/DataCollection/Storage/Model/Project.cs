/*
 * Serialized project record holding an id and a status; new instances, and loaded records with no
 * stored status, start as Enabled.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;

[SuppressMessage("ReSharper", "ClassWithVirtualMembersNeverInherited.Global")]
public class Project
{
    [JsonProperty]
    public string Id { get; set; }

    [JsonProperty]
    public ProjectStatusTypeEnum ProjectStatus { get; set; } = ProjectStatusTypeEnum.Enabled;
}
