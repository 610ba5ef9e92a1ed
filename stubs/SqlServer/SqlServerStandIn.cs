// Stand-in for SQL Server, its wire side: a TCP listener on 127.0.0.1 that speaks the part of
// TDS 7.4 that Microsoft.Data.SqlClient uses with Encrypt=False: pre-login (answering that
// encryption is not supported), login with a SQL Server user and password, SQL batches, RPC calls
// of sp_executesql with typed parameters, transaction manager requests (begin, commit, rollback),
// the reset-connection flag of a pooled connection, and answers as COLMETADATA/ROW result sets,
// DONE tokens with row counts, and ERROR tokens. Each session runs its statements through
// TSqlRunner on the SQLite database file; a new file gets the journals database schema first.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServer;

public sealed class SqlServerStandIn : IAsyncDisposable
{
    public const string DefaultUser = "sa";
    public const string DefaultPassword = "StandIn#1";
    private readonly TcpListener _listener;
    private readonly string _databaseFile;
    private readonly string _user, _password;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<TcpClient> _clients = new();
    private Task _accepting = Task.CompletedTask;
    private int _spid = 51;
    private long _transactionId;

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>A connection string for SqlClient that reaches this server.</summary>
    public string ConnectionString => $"Server=127.0.0.1,{Port};Database=SoltaRo;User Id={_user};Password={_password};Encrypt=False";

    private SqlServerStandIn(string databaseFile, int port, string user, string password)
    {
        (_databaseFile, _user, _password) = (databaseFile, user, password);
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    /// <summary>
    /// Starts the server on the port (0: any free one). A database file that does not exist yet
    /// is created with the schema script (the journals schema beside this program by default).
    /// </summary>
    public static Task<SqlServerStandIn> StartAsync(string databaseFile, int port = 0, string? schemaFile = null,
        string user = DefaultUser, string password = DefaultPassword)
    {
        if (!File.Exists(databaseFile))
        {
            using var runner = new TSqlRunner(databaseFile);
            runner.Begin();
            runner.Run(File.ReadAllText(schemaFile ?? Path.Combine(AppContext.BaseDirectory, "JournalsSchema.sql")), new Dictionary<string, object?>());
            runner.Commit();
        }
        var server = new SqlServerStandIn(databaseFile, port, user, password);
        server._listener.Start();
        server._accepting = server.AcceptAsync();
        return Task.FromResult(server);
    }

    public Task WaitForShutdownAsync() => _accepting;

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        lock (_clients) foreach (var client in _clients) client.Dispose();
        try { await _accepting; } catch (Exception) { }
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            lock (_clients) _clients.Add(client);
            _ = Task.Run(() =>
            {
                try { new Session(this, client.GetStream(), Interlocked.Increment(ref _spid)).Run(); }
                catch (Exception ex) { Console.Error.WriteLine("SQL Server stand-in: session ended: " + ex); }
                finally { lock (_clients) _clients.Remove(client); client.Dispose(); }
            });
        }
    }

    /// <summary>One client connection: its packets in, its answers out, its SQLite session.</summary>
    private sealed class Session(SqlServerStandIn server, Stream stream, int spid)
    {
        private int _packetSize = 4096;
        private TSqlRunner? _runner;
        private long _transaction;

        public void Run()
        {
            try
            {
                while (ReadMessage() is { } message)
                {
                    var (type, status, payload) = message;
                    var reply = new TokenWriter();
                    // When a pooled connection is taken again, this stub only rolls back an open
                    // transaction. It keeps the same TSqlRunner session with whatever state it
                    // holds, whereas SQL Server resets the whole session state.
                    if ((status & 0x18) != 0 && _runner != null) Reset(reply, (status & 0x08) != 0);
                    var open = true;
                    switch (type)
                    {
                        case 0x12: PreLogin(reply); break;
                        case 0x10: open = Login(payload, reply); break;
                        case 0x01: Batch(payload, reply); break;
                        case 0x03: Rpc(payload, reply); break;
                        case 0x0E: TransactionManager(payload, reply); break;
                        case 0x06: reply.Done(0xFD, 0x0020, 0, 0); break;
                        // Other message types, such as bulk load or SSPI, get an error in this
                        // stub, where SQL Server handles them.
                        default: reply.Error(40000, $"The SQL Server stand-in does not take TDS packets of type {type}.", 16); reply.Done(0xFD, 0x0002, 0, 0); break;
                    }
                    Send(reply, 0x04);
                    if (!open) return;
                }
            }
            finally { _runner?.Dispose(); }
        }

        // A pooled connection taken again: its transaction ends (unless kept), and the reset is acknowledged.
        private void Reset(TokenWriter reply, bool endTransaction)
        {
            if (endTransaction && _runner!.InTransaction) { _runner.Rollback(); _transaction = 0; }
            reply.EnvChangeBytes(18, [], []);
        }

        private (byte Type, byte Status, byte[] Payload)? ReadMessage()
        {
            var payload = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                if (!ReadExactly(header)) return null;
                var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
                var body = new byte[length - 8];
                if (!ReadExactly(body)) return null;
                payload.Write(body);
                if ((header[1] & 0x01) != 0) return (header[0], header[1], payload.ToArray());
            }
        }

        private bool ReadExactly(byte[] buffer)
        {
            try { stream.ReadExactly(buffer); return true; }
            catch (Exception) { return false; }
        }

        private void Send(TokenWriter reply, byte type)
        {
            var data = reply.ToArray();
            var offset = 0;
            byte packetId = 1;
            do
            {
                var chunk = Math.Min(_packetSize - 8, data.Length - offset);
                var header = new byte[8];
                header[0] = type;
                header[1] = (byte)(offset + chunk >= data.Length ? 0x01 : 0x00);
                BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)(chunk + 8));
                BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(4), (ushort)spid);
                header[6] = packetId++;
                stream.Write(header);
                stream.Write(data, offset, chunk);
                offset += chunk;
            } while (offset < data.Length);
            stream.Flush();
        }

        // PRELOGIN: version, encryption not supported, no instance, no MARS.
        private static void PreLogin(TokenWriter reply)
        {
            byte[][] options = [[16, 0, 0x07, 0xD0, 0, 0], [0x02], [0x00], [0x00]];
            byte[] tokens = [0x00, 0x01, 0x02, 0x04];
            var offset = tokens.Length * 5 + 1;
            for (var i = 0; i < tokens.Length; i++)
            {
                reply.Byte(tokens[i]);
                reply.UInt16BE((ushort)offset);
                reply.UInt16BE((ushort)options[i].Length);
                offset += options[i].Length;
            }
            reply.Byte(0xFF);
            foreach (var option in options) reply.Bytes(option);
        }

        private bool Login(byte[] login, TokenWriter reply)
        {
            string Field(int at)
            {
                var offset = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(at));
                var length = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(at + 2));
                return Encoding.Unicode.GetString(login, offset, length * 2);
            }
            var requested = BinaryPrimitives.ReadInt32LittleEndian(login.AsSpan(8));
            var user = Field(40);
            var offsetPw = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(44));
            var password = new byte[BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(46)) * 2];
            for (var i = 0; i < password.Length; i++)
            {
                var b = login[offsetPw + i] ^ 0xA5;
                password[i] = (byte)(((b << 4) | (b >> 4)) & 0xFF);
            }
            var database = Field(68);
            // Integrated (Windows) authentication is always refused here, where SQL Server can
            // accept it. Only the one configured user and password can log in.
            if ((login[25] & 0x80) != 0)
            {
                reply.Error(18452, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.", 14);
                reply.Done(0xFD, 0x0002, 0, 0);
                return false;
            }
            if (user != server._user || Encoding.Unicode.GetString(password) != server._password)
            {
                reply.Error(18456, $"Login failed for user '{user}'.", 14);
                reply.Done(0xFD, 0x0002, 0, 0);
                return false;
            }
            _runner = new TSqlRunner(server._databaseFile);
            if (requested >= 512) _packetSize = Math.Min(requested, 32767);
            // The database name is not checked: any name, or none, opens the same SQLite file. SQL
            // Server fails the login for a database that does not exist.
            reply.EnvChange(1, database == "" ? "SoltaRo" : database, "master");
            // The collation is a fixed value here, where SQL Server reports the database's own
            // collation.
            reply.EnvChangeBytes(7, TokenWriter.Collation, []);
            reply.EnvChange(2, "us_english", "");
            reply.Byte(0xAD);
            var name = Encoding.Unicode.GetBytes("Microsoft SQL Server");
            reply.UInt16((ushort)(1 + 4 + 1 + name.Length + 4));
            reply.Byte(1);
            reply.Bytes([0x74, 0x00, 0x00, 0x04]);
            reply.Byte((byte)(name.Length / 2));
            reply.Bytes(name);
            // The product version is fixed, where SQL Server reports its own build.
            reply.Bytes([16, 0, 0x07, 0xD0]);
            reply.EnvChange(4, _packetSize.ToString(), "4096");
            reply.Done(0xFD, 0, 0, 0);
            return true;
        }

        private static int SkipHeaders(byte[] payload) => BinaryPrimitives.ReadInt32LittleEndian(payload);

        private void Batch(byte[] payload, TokenWriter reply)
        {
            var start = SkipHeaders(payload);
            Execute(Encoding.Unicode.GetString(payload, start, payload.Length - start), new Dictionary<string, object?>(), null, reply, inProc: false);
        }

        // RPC: sp_executesql (ProcID 10, or by name) with its statement, declarations and values.
        private void Rpc(byte[] payload, TokenWriter reply)
        {
            var reader = new TdsReader(payload, SkipHeaders(payload));
            var nameLength = reader.UInt16();
            // Only sp_executesql is taken, by its ProcID or by name. Any other procedure gets
            // error 2812 here, sp_prepare and sp_execute included, where SQL Server runs it.
            var procedure = nameLength == 0xFFFF ? reader.UInt16() == 10 ? "sp_executesql" : "?" : reader.Unicode(nameLength);
            reader.UInt16();
            var parameters = new List<(string Name, object? Value, bool IsString)>();
            try
            {
                // Reading stops at a batch separator, so only the first RPC of a batched request
                // runs and the rest are dropped. SQL Server runs each one in turn.
                while (!reader.End)
                {
                    var name = reader.Unicode(reader.Byte());
                    // The parameter's status flags are skipped, so an output parameter never comes
                    // back as a RETURNVALUE token, unlike in SQL Server.
                    reader.Byte();
                    var (value, isString) = reader.Value();
                    parameters.Add((name, value, isString));
                }
            }
            catch (SqlError error)
            {
                reply.Error(error.Number, error.Message, error.Severity);
                reply.Done(0xFE, 0x0002, 0, 0);
                return;
            }
            if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || parameters.Count == 0 || parameters[0].Value is not string statement)
            {
                reply.Error(2812, $"Could not find stored procedure '{procedure}'.", 16);
                reply.Done(0xFE, 0x0002, 0, 0);
                return;
            }
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            var strings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The declaration list (the second parameter) is never read, so each value keeps the
            // type it was sent in and an undeclared name is not rejected. SQL Server types the
            // values by that list and raises an error for a name it does not declare.
            foreach (var (name, value, isString) in parameters.Skip(2))
            {
                values[name] = TSqlRunner.ToSqlite(value);
                if (isString) strings.Add(name);
            }
            Execute(statement, values, strings, reply, inProc: true);
        }

        private void Execute(string sql, Dictionary<string, object?> parameters, HashSet<string>? strings, TokenWriter reply, bool inProc)
        {
            byte done = inProc ? (byte)0xFF : (byte)0xFD;
            try
            {
                var results = _runner!.Run(sql, parameters, strings);
                foreach (var result in results)
                {
                    if (result.TransactionChange != null) TransactionChange(result.TransactionChange, reply);
                    if (result.IsQuery)
                    {
                        reply.Result(result);
                        reply.Done(done, 0x0011, 0xC1, result.Rows.Count);
                    }
                    else if (result.RowsAffected >= 0) reply.Done(done, 0x0011, 0xC3, result.RowsAffected);
                }
                if (inProc)
                {
                    reply.Byte(0x79); reply.Int32(0);
                    reply.Done(0xFE, 0, 0xE0, 0);
                }
                else reply.Done(0xFD, 0, 0, 0);
            }
            catch (SqlError error)
            {
                reply.Error(error.Number, error.Message, error.Severity);
                reply.Done(inProc ? (byte)0xFE : (byte)0xFD, 0x0002, 0, 0);
            }
            catch (Exception error)
            {
                // Failures other than SqlError come back as error 50000 with severity 16, where
                // SQL Server sends its own number for each failure.
                reply.Error(50000, error.Message, 16);
                reply.Done(inProc ? (byte)0xFE : (byte)0xFD, 0x0002, 0, 0);
            }
        }

        private void TransactionChange(string change, TokenWriter reply)
        {
            if (change == "begin")
            {
                _transaction = Interlocked.Increment(ref server._transactionId);
                reply.EnvChangeBytes(8, BitConverter.GetBytes(_transaction), []);
            }
            else
            {
                reply.EnvChangeBytes(change == "commit" ? (byte)9 : (byte)10, [], BitConverter.GetBytes(_transaction));
                _transaction = 0;
            }
        }

        // TransactionManager: begin (5), commit (7), rollback (8) of a local transaction.
        private void TransactionManager(byte[] payload, TokenWriter reply)
        {
            var request = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(SkipHeaders(payload)));
            try
            {
                switch (request)
                {
                    case 5: _runner!.Begin(); TransactionChange("begin", reply); break;
                    case 7: _runner!.Commit(); TransactionChange("commit", reply); break;
                    case 8: _runner!.Rollback(); TransactionChange("rollback", reply); break;
                    default: throw new SqlError(40000, $"The SQL Server stand-in does not take transaction requests of type {request}.");
                }
                reply.Done(0xFD, 0, 0, 0);
            }
            catch (Exception error)
            {
                reply.Error(error is SqlError sqlError ? sqlError.Number : 50000, error.Message, 16);
                reply.Done(0xFD, 0x0002, 0, 0);
            }
        }
    }
}

/// <summary>Reads TDS values: parameter names, TYPE_INFO and the value that follows it.</summary>
internal sealed class TdsReader(byte[] data, int position)
{
    private int _position = position;
    public bool End => _position >= data.Length || data[_position] is 0xFF or 0x80;
    public byte Byte() => data[_position++];
    public ushort UInt16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(_position)); _position += 2; return v; }
    public uint UInt32() { var v = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(_position)); _position += 4; return v; }
    private ulong UInt64() { var v = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(_position)); _position += 8; return v; }
    private byte[] Take(int count) { var v = data.AsSpan(_position, count).ToArray(); _position += count; return v; }
    public string Unicode(int chars) => Encoding.Unicode.GetString(Take(chars * 2));

    private byte[]? Plp()
    {
        var total = UInt64();
        if (total == ulong.MaxValue) return null;
        var bytes = new MemoryStream();
        for (var chunk = UInt32(); chunk != 0; chunk = UInt32()) bytes.Write(Take((int)chunk));
        return bytes.ToArray();
    }

    /// <summary>A parameter's value, and whether its type is a character type.</summary>
    public (object? Value, bool IsString) Value()
    {
        var type = Byte();
        switch (type)
        {
            case 0x26 or 0x68 or 0x6D or 0x6F or 0x6E or 0x24:
                {
                    Byte();
                    var length = Byte();
                    if (length == 0) return (null, false);
                    var bytes = Take(length);
                    return (type switch
                    {
                        0x26 => length switch { 1 => (long)bytes[0], 2 => BitConverter.ToInt16(bytes), 4 => BitConverter.ToInt32(bytes), _ => BitConverter.ToInt64(bytes) },
                        0x68 => bytes[0] != 0,
                        0x6D => length == 4 ? BitConverter.ToSingle(bytes) : BitConverter.ToDouble(bytes),
                        0x6F => length == 4
                            ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(bytes)).AddMinutes(BitConverter.ToUInt16(bytes, 2))
                            : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(bytes)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(bytes, 4) * 10 / 3.0)),
                        0x6E => (length == 4 ? BitConverter.ToInt32(bytes) : ((long)BitConverter.ToInt32(bytes) << 32) | BitConverter.ToUInt32(bytes, 4)) / 10000m,
                        _ => new Guid(bytes)
                    }, false);
                }
            case 0x6A or 0x6C:
                {
                    Byte(); Byte();
                    var scale = Byte();
                    var length = Byte();
                    if (length == 0) return (null, false);
                    var bytes = Take(length);
                    var magnitude = new System.Numerics.BigInteger(bytes.AsSpan(1), isUnsigned: true);
                    var value = (decimal)magnitude / (decimal)Math.Pow(10, scale);
                    return (bytes[0] == 1 ? value : -value, false);
                }
            case 0x28:
                {
                    var length = Byte();
                    return length == 0 ? (null, false) : (DateTime.MinValue.AddDays(Days(Take(3))), false);
                }
            case 0x2A:
                {
                    var scale = Byte();
                    var length = Byte();
                    if (length == 0) return (null, false);
                    var bytes = Take(length);
                    var time = Time(bytes.AsSpan(0, length - 3), scale);
                    return (DateTime.MinValue.AddDays(Days(bytes.AsSpan(length - 3).ToArray())).AddTicks(time), false);
                }
            case 0xE7 or 0xA7 or 0xEF or 0xAF:
                {
                    var max = UInt16();
                    // The collation is skipped, so varchar values are always decoded as Latin-1,
                    // where SQL Server decodes them by the collation's code page.
                    Take(5);
                    var bytes = max == 0xFFFF ? Plp() : Sized();
                    if (bytes == null) return (null, true);
                    return (type is 0xE7 or 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes), true);
                }
            case 0xA5 or 0xAD:
                {
                    var max = UInt16();
                    return (max == 0xFFFF ? Plp() : Sized(), false);
                }
            case 0x63 or 0x23 or 0x22:
                {
                    UInt32();
                    if (type != 0x22) Take(5);
                    var length = UInt32();
                    if (length == uint.MaxValue) return (null, type != 0x22);
                    var bytes = Take((int)length);
                    return type switch { 0x63 => (Encoding.Unicode.GetString(bytes), true), 0x23 => (Encoding.Latin1.GetString(bytes), true), _ => (bytes, false) };
                }
            case 0xF1:
                {
                    if (Byte() != 0) throw new SqlError(40000, "The SQL Server stand-in takes untyped xml only.");
                    var bytes = Plp();
                    return (bytes == null ? null : Encoding.Unicode.GetString(bytes).TrimStart('\uFEFF'), true);
                }
            // time, datetimeoffset, sql_variant, table-valued and CLR user-defined parameters all
            // end here with an error. SQL Server accepts all of them.
            default:
                throw new SqlError(40000, $"The SQL Server stand-in does not take parameters of TDS type 0x{type:X2}.");
        }
    }

    private byte[]? Sized()
    {
        var length = UInt16();
        return length == 0xFFFF ? null : Take(length);
    }

    private static int Days(byte[] b) => b[0] | (b[1] << 8) | (b[2] << 16);

    private static long Time(ReadOnlySpan<byte> bytes, int scale)
    {
        long units = 0;
        for (var i = bytes.Length - 1; i >= 0; i--) units = (units << 8) | bytes[i];
        for (var i = scale; i < 7; i++) units *= 10;
        return units;
    }
}

/// <summary>Writes the tokens of a TDS answer.</summary>
internal sealed class TokenWriter
{
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    private readonly MemoryStream _data = new();
    public long Length => _data.Length;
    public byte[] ToArray() => _data.ToArray();
    public void Byte(byte value) => _data.WriteByte(value);
    public void Bytes(ReadOnlySpan<byte> value) => _data.Write(value);
    public void UInt16(ushort value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, value); Bytes(b); }
    public void UInt16BE(ushort value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, value); Bytes(b); }
    public void Int32(int value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, value); Bytes(b); }
    private void Int64(long value) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, value); Bytes(b); }
    private void BVarChar(string value) { Byte((byte)value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        Byte(0xE3);
        UInt16((ushort)(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2));
        Byte(type); BVarChar(newValue); BVarChar(oldValue);
    }

    public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
    {
        Byte(0xE3);
        UInt16((ushort)(1 + 1 + newValue.Length + 1 + oldValue.Length));
        Byte(type);
        Byte((byte)newValue.Length); Bytes(newValue);
        Byte((byte)oldValue.Length); Bytes(oldValue);
    }

    public void Done(byte token, ushort status, ushort command, long rows)
    {
        Byte(token); UInt16(status); UInt16(command); Int64(rows);
    }

    public void Error(int number, string message, byte severity)
    {
        const string serverName = "SqlServerStandIn";
        Byte(0xAA);
        UInt16((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + serverName.Length * 2 + 1 + 4));
        // The state and line number are always 1 and the procedure name is empty, where SQL Server
        // reports the real ones.
        Int32(number); Byte(1); Byte(severity);
        UInt16((ushort)message.Length); Bytes(Encoding.Unicode.GetBytes(message));
        BVarChar(serverName); BVarChar(""); Int32(1);
    }

    /// <summary>COLMETADATA and a ROW per row, each column in the TDS type of its SQL type.</summary>
    public void Result(StatementResult result)
    {
        var columns = result.Columns!;
        Byte(0x81);
        UInt16((ushort)columns.Count);
        foreach (var (name, type) in columns)
        {
            // Every column is sent as nullable with user type 0, whatever the table declares,
            // unlike in SQL Server.
            Int32(0); UInt16(0x0001);
            switch (Kind(type))
            {
                case "int": Byte(0x26); Byte(4); break;
                case "bigint": Byte(0x26); Byte(8); break;
                case "smallint": Byte(0x26); Byte(2); break;
                case "tinyint": Byte(0x26); Byte(1); break;
                case "bit": Byte(0x68); Byte(1); break;
                case "float": Byte(0x6D); Byte(8); break;
                // date, smalldatetime and datetime columns all go out as datetime2 with scale 7.
                // decimal, numeric and money go out as float. SQL Server sends each of these in
                // its own TDS type.
                case "datetime": Byte(0x2A); Byte(7); break;
                case "guid": Byte(0x24); Byte(16); break;
                case "binary": Byte(0xA5); UInt16(0xFFFF); break;
                // Character columns always go out as nvarchar(max) in the fixed collation,
                // whatever their declared type and length.
                default: Byte(0xE7); UInt16(0xFFFF); Bytes(Collation); break;
            }
            BVarChar(name);
        }
        foreach (var row in result.Rows)
        {
            Byte(0xD1);
            for (var i = 0; i < columns.Count; i++) Value(Kind(columns[i].Type), row[i]);
        }
    }

    private static string Kind(string type) => type switch
    {
        "int" or "integer" => "int",
        "bigint" or "smallint" or "tinyint" or "bit" or "float" => type,
        "real" or "double" or "decimal" or "numeric" or "money" or "smallmoney" => "float",
        "datetime" or "datetime2" or "date" or "smalldatetime" => "datetime",
        "uniqueidentifier" => "guid",
        "varbinary" or "binary" or "image" or "blob" => "binary",
        _ => "string"
    };

    private void Value(string kind, object? value)
    {
        if (value is string text && kind is not "string")
        {
            value = kind switch
            {
                "datetime" => DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date) ? date : null,
                "guid" => Guid.TryParse(text, out var guid) ? guid : null,
                "float" => double.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out var number) ? number : null,
                "binary" => Encoding.UTF8.GetBytes(text),
                _ => long.TryParse(text, out var whole) ? whole : null
            };
        }
        switch (kind)
        {
            case "int": if (value == null) Byte(0); else { Byte(4); Int32(Convert.ToInt32(value)); } break;
            case "bigint": if (value == null) Byte(0); else { Byte(8); Int64(Convert.ToInt64(value)); } break;
            case "smallint": if (value == null) Byte(0); else { Byte(2); UInt16((ushort)Convert.ToInt16(value)); } break;
            case "tinyint": if (value == null) Byte(0); else { Byte(1); Byte(Convert.ToByte(value)); } break;
            case "bit": if (value == null) Byte(0); else { Byte(1); Byte(Convert.ToInt64(value) != 0 ? (byte)1 : (byte)0); } break;
            case "float": if (value == null) Byte(0); else { Byte(8); Int64(BitConverter.DoubleToInt64Bits(Convert.ToDouble(value))); } break;
            case "guid": if (value == null) Byte(0); else { Byte(16); Bytes(((Guid)value).ToByteArray()); } break;
            case "datetime":
                if (value is not DateTime date) { Byte(0); break; }
                Byte(8);
                var ticks = date.TimeOfDay.Ticks;
                for (var i = 0; i < 5; i++) Byte((byte)(ticks >> (8 * i)));
                var days = (int)(date.Date - DateTime.MinValue).TotalDays;
                Byte((byte)days); Byte((byte)(days >> 8)); Byte((byte)(days >> 16));
                break;
            default:
                if (value == null) { Int64(-1); break; }
                var bytes = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!);
                Int64(bytes.Length);
                if (bytes.Length > 0) { Int32(bytes.Length); Bytes(bytes); }
                Int32(0);
                break;
        }
    }
}
