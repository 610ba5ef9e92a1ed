/*
 * Contract for writing the audit trail: user and object scopes come back as IDisposable, and the
 * Log* methods record additions, changes, deletions, messages, warnings and errors inside them.
 * The CallerFilePath and CallerMemberName parameters are filled by the compiler at each call site,
 * so callers leave them out.
 */
using System.Runtime.CompilerServices;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Audit;

/// <summary>
/// Writes the audit trail. Entries go to the innermost object scope opened with
/// SetObjectContext; each returned scope ends when it is disposed (a null scope means logging is
/// off).
/// </summary>
public interface IAuditService
{
	/// <summary>
	/// Opens the scope that ties entries to a user and a customer id until it is disposed.
	/// </summary>
	IDisposable SetUserContext(string userId, string customerId, [CallerFilePath] string callerPath = "", [CallerMemberName] string caller = "");
	/// <summary>
	/// With no arguments, the scope is the host application and has no object type or name.
	/// </summary>
	IDisposable SetObjectContext(ObjectCategoryEnum objectCategory = ObjectCategoryEnum.HostApplication, string objectType = null, string objectName = null, [CallerFilePath] string callerPath = "", [CallerMemberName] string caller = "");
	/// <summary>
	/// Returns a scope, so the message stays attached while it is open; a using statement accepts
	/// the null scope.
	/// </summary>
	IDisposable AddContextMessage(string message, Exception exception, [CallerFilePath] string callerPath = "", [CallerMemberName] string caller = "");
	IDisposable AddContextMessage(string message, [CallerFilePath] string callerPath = "", [CallerMemberName] string caller = "");
	IDisposable AddContextMessage(Exception exception, [CallerFilePath] string callerPath = "", [CallerMemberName] string caller = "");
	void LogAddition(string filename, object addedItem, [CallerFilePath] string callerPath = "", [CallerMemberName] string caller = "");
	/// <summary>
	/// Takes the old and the new item so the entry can record both states.
	/// </summary>
	void LogChange(string filename, object oldItem, object newItem, [CallerFilePath] string callerPath = "", [CallerMemberName] string caller = "");
	void LogDeletion(string filename, object deletedItem, [CallerFilePath] string callerPath = "", [CallerMemberName] string caller = "");
	void LogMessage(string message, [CallerFilePath] string callerPath = "", [CallerMemberName] string caller = "");
	void LogWarning(string message, [CallerFilePath] string callerPath = "", [CallerMemberName] string caller = "");
	void LogError(Exception exception, string message, [CallerFilePath] string callerPath = "", [CallerMemberName] string caller = "");
}
