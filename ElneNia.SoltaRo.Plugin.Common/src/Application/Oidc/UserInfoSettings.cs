using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Oidc;

public class UserInfoSettings
{
	/// <summary>
	/// The user id received from the user's token claims.
	/// </summary>
	public string? Uid { get; set; }

	/// <summary>
	/// The user's first and last name, as it shows in the claims.
	/// </summary>
	public string? Name { get; set; }

	/// <summary>
	/// The email address of the user.
	/// </summary>
	public string? EmailAddress { get; set; }

	/// <summary>
	/// Null when no roles were set, which differs from an empty list.
	/// </summary>
	public List<string>? Roles { get; set; }
}
