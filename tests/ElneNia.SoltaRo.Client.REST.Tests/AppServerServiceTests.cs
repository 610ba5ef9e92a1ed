/*
 * A background Serve loop takes each request, records its method and route in _calls, and passes
 * it to Answer for a status and a JSON body. Answer emulates token login with 401 for unknown
 * tokens, and replies on each route with values echoed from the request body, route values and
 * query string, so every assertion shows what the client sent. The tests drive the client through
 * ping, login, relogin after a lost token, a connection rebuilt after a settings change, member
 * validation and the journal entry calls, then check the replies and what the fake recorded. Two
 * more tests cover debug logging into the client's log file and the ClientSettingsService settings
 * file round trip.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.REST.Exceptions;
using ElneNia.SoltaRo.Client.Services;
using ElneNia.SoltaRo.Framework.Data.Configuration;
using ElneNia.SoltaRo.Framework.Data.Data;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.Framework.Data.Security;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElneNia.SoltaRo.Client.REST.Tests;

/// <summary>
/// Runs the add-in's AppServerService against a loopback listener that answers the app server's
/// soltaro/* routes the way the web app's API controllers do (bearer token, JSON in web defaults).
/// </summary>
public class AppServerServiceTests : IDisposable
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive reading.
    /// </summary>
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    readonly HttpListener _listener = new();
    /// <summary>
    /// These are the tokens issued by security/connect and not yet revoked; clearing the set makes
    /// every later call get a 401.
    /// </summary>
    readonly HashSet<string> _validTokens = new();
    /// <summary>
    /// Serve adds each request here as "METHOD route" under a lock, and the delete route adds a
    /// note of what it deleted.
    /// </summary>
    readonly List<string> _calls = new();
    /// <summary>
    /// This counts successful logins and also numbers each new token: token-1, token-2, and so on.
    /// </summary>
    int _logins;

    public AppServerServiceTests()
    {
        // Binding port 0 lets the OS pick a free port, which is then released for the HttpListener
        // to claim.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // Only URLs under /soltaro/ reach this listener, and Serve strips that prefix to get the
        // route.
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/soltaro/");
        _listener.Start();
        // Serve runs on a pool thread for the whole test, and Dispose ends it by closing the
        // listener.
        Task.Run(Serve);
    }

    int Port { get; }

    public void Dispose() => _listener.Close();

    AppServerService Client() => new(NullLogger.Instance, new BearerTokenClientConnection(NullLogger.Instance,
        new ConnectionConfiguration { Address = "127.0.0.1", PortNumber = (uint)Port }));

    /// <summary>
    /// Route values arrive base64url-encoded, with '-' and '_' standing for '+' and '/' and any
    /// leading '=' removed. This turns them back into text.
    /// </summary>
    static string Decode(string routeValue)
    {
        var s = routeValue.TrimStart('=').Replace('-', '+').Replace('_', '/');
        return Encoding.UTF8.GetString(Convert.FromBase64String(s));
    }

    async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is closed, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            // For example, /soltaro/security/connect becomes security/connect.
            var path = ctx.Request.Url!.AbsolutePath.Substring("/soltaro/".Length);
            var parts = path.Split('/');
            var token = ctx.Request.Headers["Authorization"]?.Replace("Bearer ", "");
            lock (_calls) _calls.Add($"{ctx.Request.HttpMethod} {path}");
            var (status, result) = Answer(ctx.Request.HttpMethod, path, parts, body, ctx.Request.QueryString, token);
            ctx.Response.StatusCode = status;
            if (result != null)
            {
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(result, Web));
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(bytes);
            }
            ctx.Response.Close();
        }
    }

    (int, object?) Answer(string method, string path, string[] parts, string body,
        System.Collections.Specialized.NameValueCollection query, string? token)
    {
        if (path == "security/ping") return (200, "Service is running.");
        if (path == "security/connect")
        {
            var login = JsonSerializer.Deserialize<SoltaRoLoginRequestDto>(body, Web)!;
            // Only the password "secret" logs in; any other gets a 400 with an error body, which
            // the client reports as BadRequest.
            if (login.Password != "secret") return (400, new { successful = false, error = "Invalid credentials." });
            var newToken = $"token-{++_logins}";
            _validTokens.Add(newToken);
            return (200, new { successful = true, token = newToken });
        }
        // Every route other than ping and connect needs a token still in _validTokens, or it gets
        // a 401 with no body.
        if (token == null || !_validTokens.Contains(token)) return (401, null);
        // A route of more than three segments is matched on its fourth segment, with the encoded
        // cube or group in the third, parts[2]. A shorter route is matched on its last segment, as
        // with security/whoami.
        switch (method, parts[0], parts.Length > 3 ? parts[3] : parts[^1])
        {
            case ("POST", "security", "disconnect"):
                // Removing the token makes any later call with it a 401.
                _validTokens.Remove(token);
                return (204, null);
            case ("GET", "security", "whoami"):
                return (200, "alice@example.com");
            case ("GET", "configuration", "cubes"):
                return (200, new[] { new CubeDefinitionDto { Name = "GL", PrecisionSetting = 2, CubeDimensions = new() } });
            case ("POST", "data", "members"):
                var members = JsonSerializer.Deserialize<List<SoltaRoValidateMemberQueryDto>>(body, Web)!;
                // Only member 1000 is valid. DisplayName echoes the decoded cube name from the
                // route and the includeAttributes query value, so the test sees both were sent.
                return (200, members.Select(m => new SoltaRoValidateMemberResultDto
                {
                    DimensionName = m.DimensionName, OriginalReferenceId = m.ReferenceId, IsValid = m.MemberName == "1000",
                    ValidatedMember = new SoltaRoMemberDto { Name = m.MemberName, DisplayName = Decode(parts[2]) + ":" + query["includeAttributes"] }
                }));
            case ("POST", "journals", "query"):
                var journalsQuery = JsonSerializer.Deserialize<JournalEntryQueryDto>(body, Web)!;
                var descriptor = new JournalEntryDescriptorDto
                {
                    EntryNumber = journalsQuery.Filters[0].FilterParameter1, Status = JournalEntryStatus.Posted, Group = Decode(parts[2])
                };
                // The fifth segment picks descriptors or full entries. Both echo the first
                // filter's parameter as the entry number and the decoded route value as the group.
                return parts[4] == "descriptors"
                    ? (200, new[] { descriptor })
                    : (200, new[] { new JournalEntryDto { Descriptor = descriptor, Lines = { new JournalEntryLineDto { DebitAmount = 5 } } } });
            case ("POST", "journals", "saveentry"):
                var entry = JsonSerializer.Deserialize<JournalEntryDto>(body, Web)!;
                // The posted entry is echoed back with a fixed number and Saved status, so the
                // test can check its own HeaderSelections survived the trip.
                entry.Descriptor.EntryNumber = "JE-7";
                entry.Descriptor.Status = JournalEntryStatus.Saved;
                return (200, entry);
            case ("POST", "journals", "batchupdate"):
                var update = JsonSerializer.Deserialize<JournalEntriesUpdateRequestDto>(body, Web)!;
                // Every requested action comes back, succeeding only when it is Post.
                return (200, update.EntryActions.Select(a => new JournalEntryUpdateResultDto
                {
                    OriginalEntryNumber = a.Key, RequestedAction = a.Value, UpdateResult = a.Value == JournalEntryAction.Post
                }));
            case ("DELETE", "journals", "entries"):
                // The fifth segment must decode to JE-7, and the decoded third segment is recorded
                // as the group the entry was deleted from.
                if (Decode(parts[4]) != "JE-7") return (400, "could not be deleted");
                _calls.Add("deleted JE-7 from " + Decode(parts[2]));
                return (204, null);
        }
        // Any method and route not matched above gets a 404.
        return (404, null);
    }

    [Fact]
    public void Ping_Connect_WhoAmI_And_Relogin_On_401()
    {
        var client = Client();
        // Ping needs no credentials.
        Assert.True(client.PingApiServer());

        client.SetUserCredentials("alice@example.com", "secret");
        Assert.Contains("alice@example.com", client.WhoAmI().SoltaRoUserName);
        // The first authenticated call logs in exactly once.
        Assert.Equal(1, _logins);

        // The server forgets the token: the next call gets a 401, logs in again and is retried.
        _validTokens.Clear();
        var cubes = client.GetAllSoltaRoCubes();
        Assert.Equal("GL", Assert.Single(cubes).Name);
        Assert.Equal(2, _logins);
        // _calls records the disconnect the client posted during the relogin, whatever the fake
        // answered it with.
        Assert.Contains("POST security/disconnect", _calls);
    }

    [Fact]
    public void Calls_Still_Succeed_After_A_Setting_Resets_The_Current_Connection()
    {
        var configuration = new ConnectionConfiguration { Address = "127.0.0.1", PortNumber = (uint)Port };
        var client = new AppServerService(NullLogger.Instance, new BearerTokenClientConnection(NullLogger.Instance, configuration));
        client.SetUserCredentials("alice@example.com", "secret");
        Assert.Contains("alice@example.com", client.WhoAmI().SoltaRoUserName);

        // Changing a setting resets the client's current connection, so the next WhoAmI has to
        // build a new one and still succeed.
        configuration.RequestTimeout = configuration.RequestTimeout + 30;

        Assert.Contains("alice@example.com", client.WhoAmI().SoltaRoUserName);
    }

    [Fact]
    public void Validate_Members_Query_Save_Update_And_Delete_Journal_Entries()
    {
        var client = Client();
        client.SetUserCredentials("alice@example.com", "secret");

        // One of the two flags is sent as the includeAttributes query value, which the fake
        // echoes, giving "GL Cube:True" below.
        var validated = client.ValidateSoltaRoMemberNames("GL Cube", new List<SoltaRoValidateMemberQueryDto>
        {
            new() { DimensionName = "Account", MemberName = "1000", ReferenceId = "r1" },
            new() { DimensionName = "Account", MemberName = "9999", ReferenceId = "r2" },
        }, true, false);
        Assert.Equal(new[] { true, false }, validated.Select(v => v.IsValid));
        Assert.Equal("GL Cube:True", validated[0].ValidatedMember.DisplayName);

        var filters = new List<JournalEntryFilterDto>
        {
            new() { FilterType = JournalEntryFilterType.EntryNumber, FilterOption = JournalEntryFilterOption.Equal, FilterParameter1 = "JE-1" }
        };
        var sort = new JournalEntrySortOption { SortType = JournalEntrySortType.EntryNumberSort, SortAscending = true };
        // The entry number JE-1 comes back from the filter, and the group from the encoded cube
        // name in the route.
        var descriptor = Assert.Single(client.GetEntryDescriptors("GL Cube", filters, sort));
        Assert.Equal(("JE-1", JournalEntryStatus.Posted, "GL Cube"), (descriptor.EntryNumber, descriptor.Status, descriptor.Group));
        Assert.Equal(5, Assert.Single(Assert.Single(client.GetEntries("GL Cube", filters, sort)).Lines).DebitAmount);

        var saved = client.PutEntry("GL Cube", new JournalEntryDto { HeaderSelections = { ["Company"] = "C1" } });
        // Company C1 round-trips through the request body, while the number and status are set by
        // the fake.
        Assert.Equal(("JE-7", JournalEntryStatus.Saved, "C1"), (saved.Descriptor.EntryNumber, saved.Descriptor.Status, saved.HeaderSelections["Company"]));

        var request = new JournalEntriesUpdateRequestDto();
        request.EntryActions["JE-7"] = JournalEntryAction.Post;
        request.EntryActions["JE-8"] = JournalEntryAction.Unpost;
        var results = client.UpdateEntries("GL Cube", request);
        // JE-7 asked to Post and succeeds; JE-8 asked to Unpost and fails, since the fake grants
        // only Post.
        Assert.Equal(new[] { ("JE-7", true), ("JE-8", false) }, results.Select(r => (r.OriginalEntryNumber, r.UpdateResult)));

        client.DeleteEntry("GL Cube", "JE-7");
        // The note proves the delete reached the fake with JE-7 and the cube name encoded in its
        // route.
        Assert.Contains("deleted JE-7 from GL Cube", _calls);
    }

    [Fact]
    public void Refused_Login_And_Unreachable_Server_Give_ConnectionFailedException()
    {
        var client = Client();
        client.SetUserCredentials("alice@example.com", "wrong");
        // The 400 from a wrong password surfaces as ConnectionFailedException, with the status
        // name in its message.
        var ex = Assert.Throws<ConnectionFailedException>(() => client.WhoAmI());
        Assert.Contains("BadRequest", ex.Message);

        // With the listener closed nothing answers on the port, so the HTTP client's own exception
        // ends up as the inner exception.
        _listener.Close();
        ex = Assert.Throws<ConnectionFailedException>(() => Client().PingApiServer());
        Assert.IsType<HttpRequestException>(ex.InnerException);
    }

    [Fact]
    public void DebugLogging_WritesTheRequestsToTheClientLog()
    {
        // The test expects a daily log named with today's date under Logs in the test's base
        // folder. Deleting it first means any DEBUG line found later comes from this ping.
        var log = Path.Combine(AppContext.BaseDirectory, "Logs", $"SoltaRoClient_{DateTime.Now:yyyyMMdd}.log");
        if (File.Exists(log)) File.Delete(log);
        Assert.True(new AppServerService(new ConnectionConfiguration { Address = "127.0.0.1", PortNumber = (uint)Port }, true).PingApiServer());
        // The flush pushes NLog's buffered writes to the file before it is read.
        NLog.LogManager.Flush();
        Assert.Contains("| DEBUG |", File.Exists(log) ? File.ReadAllText(log) : "");
    }

    [Fact]
    public void ClientSettingsService_Saves_And_Reads_Its_Settings_File()
    {
        var service = new ClientSettingsService();
        var file = Path.Combine(service.GetSettingsPath(), ClientSettingsService.SettingsFileName);
        // Deleting the file makes the next service start from defaults; a missing file is no error
        // as long as its folder exists.
        File.Delete(file);

        service = new ClientSettingsService();
        // With no settings file, ServerPort defaults to 8400.
        Assert.Equal(8400, service.CurrentSettings.ServerPort);
        service.CurrentSettings.ServerPort = 9123;
        service.CurrentSettings.ServerAddress = "127.0.0.1";
        service.Save();

        // A third instance has to read the values back from the saved file.
        var reread = new ClientSettingsService().CurrentSettings;
        Assert.Equal((9123, "127.0.0.1"), (reread.ServerPort, reread.ServerAddress));
    }
}
