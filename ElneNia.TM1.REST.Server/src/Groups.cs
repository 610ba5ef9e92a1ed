/*
 * Lists, counts, checks, creates and deletes security groups through REST requests, either for the
 * whole server or, when given a user name, for that user's groups only. Every member builds its
 * URL from BaseGroupsUrl and blocks until RESTFactory's asynchronous call finishes. Nothing is
 * cached, so each call asks the server again. Creating and deleting work only on the server-wide
 * list; once their own checks pass, a user-scoped instance throws NotSupportedException for both.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json.Linq;
using ElneNia.TM1.REST.Server.Classes;
using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.TM1.REST.Server
{
    public class Groups : IDisposable
    {
        private readonly RESTConnection _connection;
        private readonly string _parentUserName;
        private bool _disposed;

        private Groups()
        {
            _disposed = false;
        }

        internal Groups(RESTConnection cachedConnection, string parentUserName = null)
            : this()
        {
            _connection = cachedConnection;
            _parentUserName = parentUserName;
        }

        /// <summary>
        /// Example: with no parent this gives "Groups"; with a parent user name it gives
        /// "Users('name')/Groups", after the name has gone through EncodeEntityNameForUrlString.
        /// </summary>
        private string BaseGroupsUrl =>
            _parentUserName == null
                ? "Groups"
                : "Users('" + RESTTools.EncodeEntityNameForUrlString(_parentUserName) + "')/Groups";

        public uint Count
        {
            get
            {
                if (_connection != null)
                {
                    // Asks for a plain-text number, e.g. "Groups/$count?$format=text/plain".
                    var url = BaseGroupsUrl + "/$count?$format=text/plain";
                    var task = RESTFactory.RunSingleGetQuery<SimpleListCountGetTask>(_connection,
                        CancellationToken.None, "GroupCount", url)
                        .ConfigureAwait(false).GetAwaiter().GetResult();
                    // A missing connection, a failed request or a null parsed value all give 0, so
                    // zero groups and a failed count look the same to the caller.
                    if ((task != null) && task.ValidateTask()) return task.ParsedResponseValue ?? 0;
                    task?.Dispose();
                }
                return 0;
            }
        }

        public bool Exists(string name)
        {
            if (_connection != null)
            {
                var task = RESTFactory.RunSingleGetQuery<SimpleObjectNameGetTask>(_connection,
                    CancellationToken.None, "GroupExists", BaseGroupsUrl + "('" + RESTTools.EncodeEntityNameForUrlString(name) + "')?$select=Name")
                    .ConfigureAwait(false).GetAwaiter().GetResult();
                // Any failure, including a parse error, reads as false; true needs a name to come
                // back from the server.
                if ((task != null) && task.ValidateTask() && (task.ResponseParseException == null))
                {
                    return (task.ParsedResponseValue != null);
                }
            }
            return false;
        }

        /// <summary>
        /// Requests only each group's Name and returns an empty list when the request fails.
        /// </summary>
        public List<string> GetNames()
        {
            var url = BaseGroupsUrl + "?$select=Name";
            var returnList = new List<string>(0);
            var task = RESTFactory.RunSingleGetQuery<SimpleObjectNameListGetTask>(_connection,
                CancellationToken.None, "GroupNameList", url)
                .ConfigureAwait(false).GetAwaiter().GetResult();
            if ((task != null) && task.ValidateTask()) returnList = task.ParsedResponseValue;
            task?.Dispose();
            return returnList;
        }

        public Group Add(string name)
        {
            if ((_connection != null) && (name != null))
            {
                // Existence is checked before anything is posted, so adding a name that already
                // exists throws ArgumentException and sends no create request.
                if (Exists(name)) throw new ArgumentException("The specified group already exists: " + name, nameof(name));
                if (_parentUserName == null)
                {
                    var task = RESTFactory.RunSinglePostQuery<string, GroupCreatePostTask>(_connection,
                        CancellationToken.None, "AddGroup", BaseGroupsUrl, name)
                        .ConfigureAwait(false).GetAwaiter().GetResult();
                    if ((task != null) && task.ValidateTask() && (task.ResponseParseException == null))
                    {
                        // The new group's display name is set to the name itself.
                        return new Group(_connection, name, name);
                    }
                    throw new ArgumentException("Unable to create the group.", nameof(name));
                }
                else
                {
                    throw new NotSupportedException("Changing user group membership is not currently supported.");
                }
            }
            // A null name or a missing connection ends here.
            throw new ArgumentException("One or more parameters needed to create the group are invalid.", nameof(name));
        }

        public void Delete(string name)
        {
            if ((_connection != null) && (name != null))
            {
                // Existence is checked before scope, so a user-scoped instance asked to delete a
                // missing group throws ArgumentException rather than NotSupportedException.
                if (Exists(name))
                {
                    if (_parentUserName == null)
                    {
                        var task = RESTFactory.RunSingleDeleteQuery<ObjectDeleteTask>(_connection, 
                            CancellationToken.None, "GroupDelete", BaseGroupsUrl 
                            + "('" + RESTTools.EncodeEntityNameForUrlString(name) + "')", null)
                            .ConfigureAwait(false).GetAwaiter().GetResult();
                        // Only a validated delete returns normally; a missing connection, a null
                        // name or an unknown group all fall through to the final
                        // ArgumentException.
                        if ((task != null) && task.ValidateTask()) return;
                        throw new ArgumentException("Unable to delete the group.");
                    }
                    throw new NotSupportedException("Changing user group membership is not currently supported.");
                }
            }
            throw new ArgumentException("Unable to find group to be removed.");
        }

        /// <summary>
        /// Does nothing, because this class holds no cached state.
        /// </summary>
        public void Refresh()
        {
        }

        public void Dispose()
        {
            if (!_disposed) _disposed = true;
        }
    }
}
