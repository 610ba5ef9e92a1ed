/*
 * Records audit entries against an ambient stack of context scopes that is kept separately for
 * each async flow. SetUserContext, SetObjectContext and the AddContextMessage overloads each push
 * a scope, and that scope lasts until the handle they return is disposed. The Log methods all go
 * through WriteLogEntry. It walks the whole stack root first and takes the outermost user context,
 * the innermost object context and every context message. It pushes these as named properties on
 * the repository and then writes one entry. The stack sits in a static AsyncLocal, so every
 * instance and subclass shares it. When the repository reports logging disabled, nothing is pushed
 * and no entry is written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.LogModel;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.Repository;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.ScopeModel;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.Utils;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Audit
{
    public abstract class BaseAuditService : IAuditService
    {
        /// <summary>
        /// Top of the scope chain for the current async flow. Each AuditScope links to its parent,
        /// so this one reference reaches the whole stack. A value set inside an awaited child flow
        /// does not flow back to the caller.
        /// </summary>
        private static readonly AsyncLocal<AuditScope> _currentScope = new AsyncLocal<AuditScope>();
        private readonly IAuditServiceRepository _auditServiceRepository;

        public string MachineName { get; } = Environment.MachineName;
        public string ApplicationIdentity { get; } = Environment.UserName;

        protected BaseAuditService(IAuditServiceRepository auditServiceRepository)
        {
            _auditServiceRepository = auditServiceRepository;

            // Category Application passes IsObjectContextLogged, so the start message below is
            // written. This runs before a derived constructor assigns HostingType and Application,
            // so that entry carries their default values.
            using (SetObjectContext(ObjectCategoryEnum.Application))
            {
                LogMessage("Audit Logging Started");
            }
        }

        /// <summary>
        /// Set by each derived constructor. OnPrem makes WriteLogEntry report CustomerId as N/A.
        /// </summary>
        public HostingTypeEnum HostingType { get; set; }

        public ApplicationEnum Application { get; set; }

        public IDisposable SetUserContext(string userId, string customerId, [CallerFilePath] string callerPath = "", [CallerMemberName] string caller = "")
        {
            // Returns null when logging is off. A using statement accepts a null resource, so
            // callers need no null check.
            if (!_auditServiceRepository.IsLoggingEnabled)
                return null;

            // Each call gets a fresh TransactionId, so nested user contexts get distinct ids, but
            // entries report only the outermost one.
            var context = new UserContext { CustomerId = customerId, UserId = userId, TransactionId = Utility.CreateId() };
            var contextData = new AuditContextData { CallerSourcePath = callerPath, CallerMethod = caller, ContextData = context };

            return AddAuditDetail(contextData);
        }

        /// <summary>
        /// Unlike the other context methods, it has no caller-info attributes, so callerPath and
        /// caller stay empty unless passed. The default category HostApplication is one that
        /// WriteLogEntry refuses to log. An innermost scope opened with no arguments therefore
        /// silences entries until it is disposed.
        /// </summary>
        public IDisposable SetObjectContext(ObjectCategoryEnum objectCategory = ObjectCategoryEnum.HostApplication, string objectType = null, string objectName = null, string callerPath = "", string caller = "")
        {
            if (!_auditServiceRepository.IsLoggingEnabled)
                return null;

            var context = new ObjectContext { Category = objectCategory, ObjectType = objectType, ObjectName = objectName };
            var contextData = new AuditContextData { CallerSourcePath = callerPath, CallerMethod = caller, ContextData = context };
            return AddAuditDetail(contextData);
        }

        /// <summary>
        /// Both the message and the exception are stored, but only the message reaches the trace
        /// that WriteLogEntry pushes.
        /// </summary>
        public IDisposable AddContextMessage(string message, Exception exception, [CallerFilePath] string callerPath = "", [CallerMemberName] string caller = "")
        {
            if (!_auditServiceRepository.IsLoggingEnabled)
                return null;

            var context = new ContextMessage { Message = message, Exception = exception };
            var contextData = new AuditContextData { CallerSourcePath = callerPath, CallerMethod = caller, ContextData = context };
            return AddAuditDetail(contextData);
        }

        public IDisposable AddContextMessage(string message, [CallerFilePath] string callerPath = "", [CallerMemberName] string caller = "")
        {
            if (!_auditServiceRepository.IsLoggingEnabled)
                return null;

            var context = new ContextMessage { Message = message };
            var contextData = new AuditContextData { CallerSourcePath = callerPath, CallerMethod = caller, ContextData = context };
            return AddAuditDetail(contextData);
        }

        public IDisposable AddContextMessage(Exception exception, [CallerFilePath] string callerPath = "", [CallerMemberName] string caller = "")
        {
            if (!_auditServiceRepository.IsLoggingEnabled)
                return null;

            var context = new ContextMessage { Exception = exception };
            var contextData = new AuditContextData { CallerSourcePath = callerPath, CallerMethod = caller, ContextData = context };
            return AddAuditDetail(contextData);
        }

        public void LogAddition(string filename, object addedItem, [CallerFilePath] string callerPath = "", [CallerMemberName] string caller = "")
        {
            // With no old item, CompareObjects returns an empty change list, and NewItem holds the
            // serialized item.
            WriteLogEntry("CREATE", "Item was created", null, filename, null, addedItem);
        }

        public void LogChange(string filename, object oldItem, object newItem, [CallerFilePath] string callerPath = "", [CallerMemberName] string caller = "")
        {
            // Both items are serialized whole and also diffed property by property by
            // CompareObjects.
            WriteLogEntry("UPDATE", "Item was modified", null, filename, oldItem, newItem);
        }

        public void LogDeletion(string filename, object deletedItem, [CallerFilePath] string callerPath = "", [CallerMemberName] string caller = "")
        {
            // The deleted item goes in as oldItem with newItem null, so OldItem holds it and
            // Changes is empty.
            WriteLogEntry("DELETE", "Item was deleted", null, filename, deletedItem);
        }

        public void LogMessage(string message, [CallerFilePath] string callerPath = "", [CallerMemberName] string caller = "")
        {
            // No filename is passed, so the repository text is just the type and a dash. The
            // message itself travels in the pushed Message property.
            WriteLogEntry("INFORMATION", message);
        }

        public void LogWarning(string message, string callerPath = "", string caller = "")
        {
            WriteLogEntry("WARNING", message);
        }

        public void LogError(Exception exception, string message, string callerPath = "", string caller = "")
        {
            WriteLogEntry("ERROR", message, exception);
        }

        #region Private methods

        /// <summary>
        /// The type selects the repository call in the switch below. A value outside the six
        /// handled names pushes the properties but writes nothing.
        /// </summary>
        private void WriteLogEntry(string type, string message, Exception exception = null, string filename = null, object oldItem = null, object newItem = null)
        {
            if (!_auditServiceRepository.IsLoggingEnabled)
                return;

            // Ordered outermost first, because ForEachScope reports parents before children.
            var sessionAuditScope = GetSessionAuditScope();

            // LastOrDefault picks the innermost object context, so a nested SetObjectContext
            // overrides the outer one while it is open.
            var objectContext = sessionAuditScope.LastOrDefault(cv => cv.ContextData is IObjectContext);

            // If there is no object context at all, or the innermost one has category
            // HostApplication or AuditLog, the entry is dropped without writing.
            if (objectContext?.ContextData is not IObjectContext objectCtx || !IsObjectContextLogged(objectCtx.Category))
                return;

            // Each pushed property stays attached until its handle is disposed at method exit, so
            // all of them are in place when the write call below runs.
            using var _ = _auditServiceRepository.PushProperty("Message", message);

            var environmentContextProperty = _auditServiceRepository.PushProperty("Environment", new EnvironmentContextDto
            {
                MachineName = MachineName,
                HostingType = HostingType.GetEnumMemberAttrValue(),
                Application = Application.GetEnumMemberAttrValue(),
                ApplicationIdentity = ApplicationIdentity
            });

            try
            {
                // FirstOrDefault takes the outermost user context, unlike the innermost choice
                // made for the object context.
                var userContext = sessionAuditScope.FirstOrDefault(cv => cv.ContextData is IUserContext);
                // OnPrem hosting reports CustomerId as N/A. A missing or blank UserId, as in a run
                // with no SetUserContext scope, becomes **SYSTEM**.
                using var userContextProperty = _auditServiceRepository.PushProperty("User", new UserContextDto
                {
                    CustomerId = HostingType != HostingTypeEnum.OnPrem ? (userContext?.ContextData as IUserContext)?.CustomerId : "N/A",
                    UserId = string.IsNullOrWhiteSpace((userContext?.ContextData as IUserContext)?.UserId) ? "**SYSTEM**" : (userContext?.ContextData as IUserContext)?.UserId,
                    TransactionId = (userContext?.ContextData as IUserContext)?.TransactionId,
                    Source = GetScopedAuditSourceData(userContext)
                });

                // OldItem and NewItem are serialized even when null, which Json.NET renders as the
                // text null.
                using var objectContextProperty = _auditServiceRepository.PushProperty("ObjectContext", new ObjectContextDto
                {
                    Category = objectCtx == null ? ObjectCategoryEnum.HostApplication.GetDisplayName() : objectCtx.Category.GetEnumMemberAttrValue(),
                    ObjectType = objectCtx?.ObjectType,
                    ObjectName = objectCtx?.ObjectName,
                    Source = GetScopedAuditSourceData(objectContext),
                    Filename = filename,
                    OldItem = JsonConvert.SerializeObject(oldItem),
                    NewItem = JsonConvert.SerializeObject(newItem),
                    Changes = CompareObjects(oldItem, newItem)
                });

                // Every context message in the chain becomes one trace record, outermost first.
                var traceMessages = sessionAuditScope.Where(cv => cv.ContextData is ContextMessage).ToList();
                using var traceMessageProperty = _auditServiceRepository.PushProperty("Trace", GetScopedAuditTraceMessageData(traceMessages));

                switch (type)
                {
                    case "INFORMATION":
                    case "DELETE":
                    case "CREATE":
                    case "UPDATE":
                        // The text is the type and the filename, e.g. UPDATE - orders.json.
                        // Entries without a filename end in the dash and a space.
                        _auditServiceRepository.Information($"{type} - {filename}");
                        break;

                    case "WARNING":
                        _auditServiceRepository.Warning($"{type} - {filename}");
                        break;

                    case "ERROR":
                        _auditServiceRepository.Error(exception, $"{type} - {filename}");
                        break;
                }
            }
            finally
            {
                // The null check is needed because the repository may return no handle, as
                // NullAuditServiceRepository does.
                environmentContextProperty?.Dispose();
            }
        }

        /// <summary>
        /// Only HostApplication and AuditLog are excluded. Every other category, including
        /// Application, is logged.
        /// </summary>
        private bool IsObjectContextLogged(ObjectCategoryEnum category)
        {
            return category != ObjectCategoryEnum.HostApplication &&
                   category != ObjectCategoryEnum.AuditLog;
        }

        private List<AuditTraceMessageDto> GetScopedAuditTraceMessageData(List<AuditContextData> contextMessages)
        {
            var traceMessages = new List<AuditTraceMessageDto>(contextMessages.Count);

            foreach (var contextData in contextMessages)
            {
                var contextMessage = contextData.ContextData as ContextMessage;
                traceMessages.Add(new AuditTraceMessageDto
                {
                    Message = contextMessage?.Message,
                    Source = GetScopedAuditSourceData(contextData)
                });
            }

            return traceMessages;
        }

        /// <summary>
        /// Builds File.Method from the caller path with its directory and extension removed. For
        /// example, C:\src\OrderService.cs with Save gives OrderService.Save. With only one part
        /// present it returns that part, and with neither it returns null.
        /// </summary>
        private string GetScopedAuditSourceData(AuditContextData contextMessage)
        {
            if (contextMessage == null)
                return null;

            var filename = !string.IsNullOrWhiteSpace(contextMessage.CallerSourcePath) ? Path.GetFileNameWithoutExtension(contextMessage.CallerSourcePath) : null;
            var methodName = contextMessage.CallerMethod;

            if (!string.IsNullOrWhiteSpace(filename) && !string.IsNullOrWhiteSpace(methodName))
                return $"{filename}.{methodName}";

            return filename ?? methodName;
        }

        private List<AuditContextData> GetSessionAuditScope()
        {
            var scopes = new List<AuditContextData>();
            // The lambda turns the state and scope arguments around to match AppendScope.
            ForEachScope((scope, state) => AppendScope(state, scope), scopes);

            return scopes;
        }

        /// <summary>
        /// Skips any scope data that is not an AuditContextData.
        /// </summary>
        private void AppendScope(IList<AuditContextData> list, object state)
        {
            if (state is not AuditContextData contextData)
                return;

            list.Add(contextData);
        }

        /// <summary>
        /// Recurses to the root before invoking the callback, so callbacks run parent before child.
        /// The recursion depth equals the number of open scopes.
        /// </summary>
        private void ForEachScope<TState>(Action<object, TState> callback, TState state)
        {
            Report(_currentScope.Value);

            void Report(AuditScope current)
            {
                if (current == null)
                    return;

                Report(current.Parent);
                callback(current.ContextData, state);
            }
        }

        #endregion

        #region Audit Scope

        /// <summary>
        /// Pairs caller information with one context object, which here is a UserContext, an
        /// ObjectContext or a ContextMessage.
        /// </summary>
        internal class AuditContextData
        {
            public string CallerSourcePath { get; set; }
            public string CallerMethod { get; set; }
            public object ContextData { get; set; }
        }

        private class AuditScope : IDisposable
        {
            private readonly BaseAuditService _service;
            private bool _isDisposed;

            internal AuditScope(BaseAuditService service, AuditContextData contextData, AuditScope parent)
            {
                _service = service;
                ContextData = contextData;
                Parent = parent;
            }

            public AuditScope Parent { get; }

            public AuditContextData ContextData { get; }

            /// <summary>
            /// Current is reset to this scope's parent whatever is current now. Disposing an outer
            /// scope before an inner one therefore also drops the inner one. A second Dispose is
            /// ignored.
            /// </summary>
            public void Dispose()
            {
                if (_isDisposed)
                    return;

                _currentScope.Value = Parent;
                _isDisposed = true;
            }
        }

        /// <summary>
        /// Pushes a new scope whose parent is the current top. The caller must dispose the returned
        /// handle to pop it.
        /// </summary>
        private IDisposable AddAuditDetail(AuditContextData context)
        {
            var prev = _currentScope.Value;
            var scope = new AuditScope(this, context, prev);

            _currentScope.Value = scope;

            return scope;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Returns an empty list when either item is a string or null, when their runtime types
        /// differ, or when reflection throws.
        /// </summary>
        private List<CompareProperty> CompareObjects(object oldItem, object newItem)
        {
            try
            {
                if (oldItem is string || newItem is string)
                    return new List<CompareProperty>();

                if (oldItem == null || newItem == null)
                    return new List<CompareProperty>();

                if (oldItem.GetType() != newItem.GetType())
                    return new List<CompareProperty>();

                // Lists that each hold exactly one element are unwrapped, so their elements are
                // compared. Other lists are compared by their own properties. For a List<T>,
                // GetValue on the indexer throws, so the catch returns an empty list.
                if (oldItem is IList)
                {
                    var oldList = oldItem as IList;
                    var newList = newItem as IList;

                    if (oldList != null && newList != null && oldList.Count == 1 && newList.Count == 1)
                    {
                        oldItem = oldList[0];
                        newItem = newList[0];
                    }
                }

                var compareProperties = new List<CompareProperty>();
                var props = oldItem.GetType().GetProperties();

                foreach (var prop in props)
                {
                    // Properties marked JsonIgnore are left out of the diff, matching their
                    // absence from the serialized OldItem and NewItem.
                    if (Attribute.IsDefined(prop, typeof(JsonIgnoreAttribute)))
                        continue;

                    // Primitives and strings compare by ToString, while decimal, DateTime and
                    // nested objects compare by their JSON text. For example, changing Name from A
                    // to B with Qty unchanged yields one entry: Name, A, B.
                    if (prop.PropertyType.IsPrimitive || prop.PropertyType == typeof(string))
                    {
                        string oldvalue = prop.GetValue(oldItem)?.ToString();
                        string newvalue = prop.GetValue(newItem)?.ToString();

                        if (oldvalue != newvalue)
                            compareProperties.Add(new CompareProperty(prop.Name, oldvalue, newvalue));
                    }
                    else
                    {
                        string oldvalue = JsonConvert.SerializeObject(prop.GetValue(oldItem));
                        string newvalue = JsonConvert.SerializeObject(prop.GetValue(newItem));

                        if (oldvalue != newvalue)
                            compareProperties.Add(new CompareProperty(prop.Name, oldvalue, newvalue));
                    }
                }

                return compareProperties;
            }
            catch (Exception)
            {
                return new List<CompareProperty>();
            }
        }

        #endregion
    }
}
