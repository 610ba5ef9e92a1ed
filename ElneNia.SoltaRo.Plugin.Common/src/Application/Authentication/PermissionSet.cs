namespace ElneNia.SoltaRo.Plugin.Common.Application.Authentication;

/// <summary>
/// Defines what a specific user is allowed to do.
/// </summary>
public class PermissionSet
{
	/// <summary>
	/// The permission set's ID - the actual username or a preferred unique identifier.
	/// </summary>
	public string Id { get; set; }

	/// <summary>
	/// Descriptive of who the user is. Usually the first and last name, if known.
	/// </summary>
	public string Name { get; set; }

	/// <summary>
	/// Should this user be an administrator or not.
	/// </summary>
	public bool IsAdmin { get; set; }

	/// <summary>
	/// Should this user be active and allowed to maintain a session.
	/// </summary>
	public bool Enabled { get; set; }

	/// <summary>
	/// The mapped PA user ID.
	/// </summary>
	public string MappedPAUserId { get; set; }
}
