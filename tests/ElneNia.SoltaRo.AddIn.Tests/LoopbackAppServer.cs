// Test helper: a loopback HTTP listener answering the add-in's REST client as the web app's API
// controllers do (security, journals, member validation), over in-memory journal entries.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.Services;
using ElneNia.SoltaRo.Framework.Data.Data;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.Framework.Data.Security;
using Newtonsoft.Json;

namespace ElneNia.SoltaRo.AddIn.Tests
{
    /// <summary>
    /// The constructor starts listening and the serving thread right away, so the server is ready
    /// once it is constructed. Dispose only closes the listener, and that also ends the thread.
    /// </summary>
    internal sealed class LoopbackAppServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Thread _thread;
        /// <summary>
        /// Issued tokens have the form "&lt;_token&gt;:&lt;user&gt;". Because _token is random for
        /// each instance, a token from another server instance never passes the Authorization
        /// check.
        /// </summary>
        private readonly string _token = Guid.NewGuid().ToString("N");

        public LoopbackAppServer()
        {
            // Binding a TcpListener to port 0 makes the OS pick a free loopback port. The probe is
            // stopped so that HttpListener can take that same port number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Answer strips this same "/soltaro/" prefix from every request path, so the two must
            // stay in step.
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/soltaro/");
            _listener.Start();
            // It is a background thread, so a server that is never disposed does not keep the test
            // process alive.
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        public int Port { get; }
        /// <summary>
        /// Maps user name to plain password and is checked on security/connect. It has one preset
        /// user.
        /// </summary>
        public Dictionary<string, string> Users { get; } = new Dictionary<string, string> { { "ann", "secret" } };
        /// <summary>Members known per dimension, by their official spelling.</summary>
        public Dictionary<string, List<string>> Members { get; } = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Entries by cube, then by entry number.</summary>
        public Dictionary<string, Dictionary<string, JournalEntryDto>> Entries { get; } = new Dictionary<string, Dictionary<string, JournalEntryDto>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Builds a real REST client aimed at this port over plain HTTP. It only stores the
        /// credentials; the login itself happens when the client calls security/connect.
        /// </summary>
        public IAppServerService Connect(string user, string password)
        {
            var service = new AppServerService(new ConnectionConfiguration { Address = "127.0.0.1", PortNumber = (uint)Port, UseSsl = false, ContentType = "application/json" }, false);
            service.SetUserCredentials(user, password);
            return service;
        }

        /// <summary>
        /// Closing the listener makes the blocked GetContext in Serve throw, and its catch then
        /// returns, which ends the loop.
        /// </summary>
        public void Dispose() => _listener.Close();

        private void Serve()
        {
            // Requests are handled one at a time on this thread, so route handlers never run
            // concurrently with each other.
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch { return; }
                // Any exception in a handler becomes a 500 carrying the exception message. This
                // includes a path with too few segments (index out of range) or a body that is not
                // valid JSON.
                try { Answer(context); }
                catch (Exception e) { Reply(context, 500, e.Message); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            // For example, "/soltaro/security/ping" becomes "security/ping". Routes are compared
            // on this unescaped remainder.
            var path = Uri.UnescapeDataString(request.Url.AbsolutePath.Substring("/soltaro/".Length));
            // The body is read for every request, including ones that send none, in which case it
            // is an empty string.
            var body = new StreamReader(request.InputStream).ReadToEnd();
            // Route values travel as "=" and base64 (the client's EncodeForUrlString).
            var parts = path.Split('/').Select(p => p.StartsWith("=")
                ? Encoding.UTF8.GetString(Convert.FromBase64String(p.Substring(1).Replace("-", "+").Replace("_", "/")))
                : p).ToArray();

            // Ping and connect are answered before the Authorization check, so they work without a
            // token.
            if (path == "security/ping") { Reply(context, 200, "Service is running."); return; }
            if (path == "security/connect")
            {
                var login = JsonConvert.DeserializeObject<SoltaRoLoginRequestDto>(body);
                // A null user name is looked up as an empty string. A missing or wrong password
                // gets a 400 with a null token.
                if (login != null && Users.TryGetValue(login.UserName ?? "", out var password) && password == login.Password)
                    Reply(context, 200, new { Successful = true, Token = _token + ":" + login.UserName });
                else
                    Reply(context, 400, new { Successful = false, Error = "Username and password are invalid.", Token = (string)null });
                return;
            }
            // Every later route needs "Bearer <_token>:<user>". The user after the colon is
            // trusted as-is and recorded as LastAuthor on changes.
            var auth = request.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer " + _token + ":")) { Reply(context, 401, null); return; }
            var user = auth.Substring(("Bearer " + _token + ":").Length);

            if (path == "security/whoami") { Reply(context, 200, user); return; }
            // Disconnect revokes nothing, so the same token keeps working afterwards.
            if (path == "security/disconnect") { Reply(context, 204, null); return; }

            // The expected shape is data/<any>/<cube>/members; parts[1] is never read.
            if (parts[0] == "data" && parts[3] == "members")
            {
                // An unknown cube is a 500 on this route but a 404 on the journal routes below.
                if (!Entries.ContainsKey(parts[2])) { Reply(context, 500, $"Failed to validate members for cube '{parts[2]}': The cube '{parts[2]}' does not exist."); return; }
                var queries = JsonConvert.DeserializeObject<List<SoltaRoValidateMemberQueryDto>>(body);
                Reply(context, 200, queries.Select(q =>
                {
                    // Suppose Members["Account"] holds "Sales". A query for "sales" is valid and
                    // returns Name "Sales". A query for "Cost" is invalid and echoes Name "Cost".
                    // A dimension with no key also makes every member invalid.
                    var official = Members.TryGetValue(q.DimensionName, out var list) ? list.FirstOrDefault(m => string.Equals(m, q.MemberName, StringComparison.OrdinalIgnoreCase)) : null;
                    return new SoltaRoValidateMemberResultDto
                    {
                        DimensionName = q.DimensionName,
                        OriginalReferenceId = q.ReferenceId,
                        IsValid = official != null,
                        ValidatedMember = new SoltaRoMemberDto { Name = official ?? q.MemberName }
                    };
                }).ToList());
                return;
            }

            // All journal routes take the cube from parts[2] and the operation from parts[3]. The
            // HTTP method is never checked.
            var cube = parts[2];
            if (!Entries.TryGetValue(cube, out var entries)) { Reply(context, 404, "The specified cube either does not exist or is not configured in SoltaRo: '" + cube + "'."); return; }
            switch (parts[3])
            {
                case "query":
                    var query = JsonConvert.DeserializeObject<JournalEntryQueryDto>(body);
                    var numbers = new HashSet<string>();
                    // Only EntryNumber and EntryNumberList filters count, and every other filter
                    // type is ignored. With none of them the result is empty, not everything.
                    foreach (var filter in query.Filters)
                    {
                        if (filter.FilterType == JournalEntryFilterType.EntryNumber) numbers.Add(filter.FilterParameter1);
                        // The list parameter arrives as a JSON array of entry numbers inside a
                        // string.
                        if (filter.FilterType == JournalEntryFilterType.EntryNumberList) numbers.UnionWith(JsonConvert.DeserializeObject<List<string>>(filter.FilterParameter1));
                    }
                    // Entries marked Deleted are still stored, so they are still returned here.
                    var found = entries.Values.Where(e => numbers.Contains(e.Descriptor.EntryNumber)).ToList();
                    // A fifth segment of "descriptors" returns descriptors only. Any other fifth
                    // segment returns full entries, and a missing one throws, giving a 500.
                    if (parts[4] == "descriptors") Reply(context, 200, found.Select(e => e.Descriptor).ToList());
                    else Reply(context, 200, found);
                    return;
                case "saveentry":
                    var entry = JsonConvert.DeserializeObject<JournalEntryDto>(body);
                    // As the data service: an entry stored in a status that allows no changes is not overwritten.
                    if (entries.TryGetValue(entry.Descriptor.EntryNumber, out var stored) && (stored.Descriptor.Status == JournalEntryStatus.Posted || stored.Descriptor.Status == JournalEntryStatus.Invalid))
                    {
                        Reply(context, 500, $"Failed to save SoltaRo cube '{cube}' journal entry '{entry.Descriptor.EntryNumber}': Cannot save the entry because its current status doesn't allow further changes: {stored.Descriptor.Status}.");
                        return;
                    }
                    // Whatever status the client sent, the stored entry becomes Saved. The author
                    // comes from the token, and the timestamp is local time.
                    entry.Descriptor.Status = JournalEntryStatus.Saved;
                    entry.Descriptor.LastAuthor = user;
                    entry.Descriptor.LastUpdated = DateTime.Now;
                    // The deserialized object itself is stored, so later batch updates mutate this
                    // same instance.
                    entries[entry.Descriptor.EntryNumber] = entry;
                    Reply(context, 200, entry);
                    return;
                case "batchupdate":
                    var update = JsonConvert.DeserializeObject<JournalEntriesUpdateRequestDto>(body);
                    // Each action yields one result in the dictionary's enumeration order. A
                    // failed action does not stop the others.
                    Reply(context, 200, Update(entries, update.EntryActions, user));
                    return;
                case "entries":
                    // As the controller: a delete is a one-entry batch update; a refused one is a 400.
                    var deleted = Update(entries, new Dictionary<string, JournalEntryAction> { { parts[4], JournalEntryAction.Delete } }, user);
                    // The one-action dictionary yields exactly one result, so index 0 is that
                    // action's result.
                    if (deleted[0].UpdateResult) Reply(context, 204, null);
                    else Reply(context, 400, $"The specified entry '{parts[4]}' for cube '{cube}' could not be deleted because it is already in a posted/unposted state.");
                    return;
            }
            // Reached only when the cube exists but parts[3] names no known operation.
            Reply(context, 404, "Unknown route: " + path);
        }

        /// <summary>
        /// The data service's batch update: each action checked against the entry's status; a delete
        /// only marks the entry Deleted (it is still found by its number); approving or posting a
        /// saved entry approves it first.
        /// </summary>
        private static List<JournalEntryUpdateResultDto> Update(Dictionary<string, JournalEntryDto> entries, Dictionary<string, JournalEntryAction> actions, string user)
        {
            return actions.Select(action =>
            {
                // Each result starts out successful and is flipped only by the two failure checks
                // below.
                var result = new JournalEntryUpdateResultDto { OriginalEntryNumber = action.Key, RequestedAction = action.Value, UpdateResult = true };
                // An unknown number is reported in its result rather than thrown, so a batch can
                // mix found and missing entries.
                if (!entries.TryGetValue(action.Key, out var existing))
                {
                    result.UpdateResult = false;
                    result.UpdateErrorMessage = $"Entry could not be found or you don't have access to one or more dimension elements: {action.Key}.";
                    return result;
                }
                var status = existing.Descriptor.Status;
                // Approve is allowed only from Saved. Post and Delete are allowed from Saved or
                // Approved, and Unpost only from Posted. Any other action passes. For example,
                // Post on Approved passes, while Unpost on Approved is refused.
                var compatible = action.Value == JournalEntryAction.Approve ? status == JournalEntryStatus.Saved
                    : action.Value == JournalEntryAction.Post || action.Value == JournalEntryAction.Delete ? status == JournalEntryStatus.Saved || status == JournalEntryStatus.Approved
                    : action.Value == JournalEntryAction.Unpost ? status == JournalEntryStatus.Posted
                    : true;
                if (!compatible)
                {
                    result.UpdateResult = false;
                    result.UpdateErrorMessage = $"The specified action '{action.Value}' is not compatible with the current status '{status}' of the entry '{existing.Descriptor.EntryNumber}'.";
                    return result;
                }
                // The status is changed on the stored descriptor in place. For example, Post on
                // Saved goes straight to Posted, and an action not listed keeps the status.
                existing.Descriptor.Status = action.Value == JournalEntryAction.Approve ? JournalEntryStatus.Approved
                    : action.Value == JournalEntryAction.Post ? JournalEntryStatus.Posted
                    : action.Value == JournalEntryAction.Unpost ? JournalEntryStatus.Unposted
                    : action.Value == JournalEntryAction.Delete ? JournalEntryStatus.Deleted
                    : status;
                // Author and timestamp change only for actions that passed the check.
                existing.Descriptor.LastAuthor = user;
                existing.Descriptor.LastUpdated = DateTime.Now;
                // This is the stored descriptor itself, not a copy, so the result shows exactly
                // what Entries now holds.
                result.NewEntryDescriptor = existing.Descriptor;
                return result;
            }).ToList();
        }

        /// <summary>Answers as the app does to the client's Accept: application/json (a message too is a JSON string).</summary>
        private static void Reply(HttpListenerContext context, int status, object content)
        {
            // A null content gives an empty body. A string is serialized with its quotes, so
            // "Service is running." arrives as a JSON string.
            var text = content == null ? "" : JsonConvert.SerializeObject(content);
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            // The length is set from the encoded bytes before writing. A 204 or 401 with null
            // content therefore sends a zero length.
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            // Closing sends the response. A second Reply on the same context, such as Serve's 500
            // after a failed write, cannot reach the client.
            context.Response.Close();
        }
    }
}
