using System;
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Authentication;

/// <summary>
/// A user account of the app: the identity fields that sign-in uses and the app's own fields
/// (access to workspaces, mapped datasource users, metadata).
/// </summary>
public interface IApplicationUser
{
    string Id { get; set; }
    string UserName { get; set; }
    string NormalizedUserName { get; set; }
    string Email { get; set; }
    string NormalizedEmail { get; set; }
    bool EmailConfirmed { get; set; }
    string PasswordHash { get; set; }
    string SecurityStamp { get; set; }
    DateTimeOffset? LockoutEnd { get; set; }
    bool LockoutEnabled { get; set; }
    int AccessFailedCount { get; set; }

    string UID { get; set; }
    SerializableMetadataModel Metadata { get; set; }
    DateTime LastLoginTimeStampUtc { get; set; }
    bool PasswordExpired { get; set; }
    bool Enabled { get; set; }
    bool IsAdmin { get; set; }
    bool IsSoltaRoUser { get; set; }
    List<string> WorkspaceUserAccess { get; set; }
    List<string> WorkspaceAdminAccess { get; set; }
    string MappedPAUserId { get; set; }
    string MappedSqlUserId { get; set; }
}
