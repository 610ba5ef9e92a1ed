/*
 * Maps string keys to user app roles and is kept as metadata under a fixed serialized name.
 */
using System.Collections.Generic;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User.Roles;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;

public class UserRolesMetadata : ISerializableType
{
    public string SerializedName => "UserRolesMetadata";

    /// <summary>
    /// Starts as an empty dictionary rather than null.
    /// </summary>
    public Dictionary<string, UserAppRoles> AppRoles { get; set; } = new();
}
