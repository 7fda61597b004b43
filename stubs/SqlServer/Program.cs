// Stands in for SQL Server: a TDS 7.4 listener on 127.0.0.1 speaking as much of the protocol as Mono's
// System.Data.SqlClient uses (PRELOGIN without encryption or MARS, LOGIN7, SQL batches, sp_executesql RPC,
// transaction manager requests, attention) and running the T-SQL on PostgreSQL through TSqlSession.
//   dotnet SqlServer.dll [--port=1433] --pg="Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres" [--verbose]
//   dotnet SqlServer.dll --pg=... --load=db/schema.sql [--database=QuantumErp]
// The LOGIN7 catalog names the PostgreSQL database (made when missing). --load runs a T-SQL script (batches split at GO)
// instead of listening: it starts in --database and moves with USE [Name]; each database it touches is dropped and
// made anew first, so a load can be repeated.
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace SqlServer;

static class Program
{
    public static bool Verbose;

    static int Main(string[] args)
    {
        string Arg(string name) => args.Where(a => a.StartsWith("--" + name + "=")).Select(a => a.Substring(name.Length + 3)).FirstOrDefault();
        string pg = Arg("pg") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";
        Verbose = args.Contains("--verbose");
        if (Arg("load") != null)
            return Load(pg, Arg("load"), Arg("database") ?? "QuantumErp");

        int port = int.Parse(Arg("port") ?? "1433");
        // Binds only to the loopback address, so clients on other machines cannot connect, whereas
        // SQL Server can accept remote TCP connections.
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new TdsConnection(client, pg).Run()) { IsBackground = true }.Start();
        }
    }

    static int Load(string pg, string file, string database)
    {
        try
        {
            using var session = new TSqlSession(pg, database, recreate: true);
            foreach (string batch in Regex.Split(File.ReadAllText(file), @"^\s*GO\s*;?\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (batch.Trim().Length == 0)
                    continue;
                try
                {
                    session.Execute(batch, new Dictionary<string, SqlVar>());
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(file + ": " + e.Message + Environment.NewLine + "  PostgreSQL: " + session.LastSql);
                    return 1;
                }
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(file + ": " + e.Message);
            return 1;
        }
        Console.WriteLine(file + " loaded.");
        return 0;
    }
}

sealed class TdsConnection(TcpClient client, string pg)
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // SQL_Latin1_General_CP1_CI_AS
    static long transactionIds;

    readonly NetworkStream stream = client.GetStream();
    TSqlSession session;
    int packetSize = 4096;
    byte packetId;
    byte[] transactionId = new byte[8];

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, status, data) = Receive();
                if (data == null)
                    break;
                if ((status & 0x18) != 0 && session != null)   // RESETCONNECTION: the client took the connection from its pool
                {
                    try
                    {
                        session.Reset();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("reset: " + e.Message);
                    }
                }
                switch (type)
                {
                    case 0x12: PreLogin(); break;
                    case 0x10: Login(data); break;
                    case 0x01: Batch(data); break;
                    case 0x03: Rpc(data); break;
                    case 0x0E: Transaction(data); break;
                    // Packets are read one request at a time, so an attention is answered only
                    // after the earlier request's reply has been sent in full. It cancels nothing,
                    // whereas SQL Server stops the running batch.
                    case 0x06: Reply(w => Done(w, 0xFD, 0x20, 0, 0)); break;
                    default: Reply(w => Fail(w, 0xFD, new TSqlException("TDS packet type " + type + " is not supported.", 4002))); break;
                }
            }
        }
        catch (Exception e) when (e is IOException or SocketException or EndOfStreamException)
        {
        }
        catch (Exception e)
        {
            Console.WriteLine("connection closed: " + e);
        }
        finally
        {
            session?.Dispose();
            client.Dispose();
        }
    }

    (byte Type, byte Status, byte[] Data) Receive()
    {
        var ms = new MemoryStream();
        var header = new byte[8];
        byte firstStatus = 0;
        for (bool first = true; ; first = false)
        {
            try
            {
                stream.ReadExactly(header);
            }
            catch (EndOfStreamException)
            {
                return (0, 0, null);
            }
            if (first)
                firstStatus = header[1];
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            ms.Write(body);
            if ((header[1] & 1) != 0)
                return (header[0], firstStatus, ms.ToArray());
        }
    }

    void Reply(Action<BinaryWriter> write)
    {
        var ms = new MemoryStream();
        write(new BinaryWriter(ms));
        byte[] data = ms.ToArray();
        int off = 0;
        do
        {
            int n = Math.Min(packetSize - 8, data.Length - off);
            var p = new byte[n + 8];
            p[0] = 4;
            p[1] = (byte)(off + n >= data.Length ? 1 : 0);
            p[2] = (byte)((n + 8) >> 8);
            p[3] = (byte)(n + 8);
            p[5] = 51;
            p[6] = ++packetId;
            Buffer.BlockCopy(data, off, p, 8, n);
            stream.Write(p);
            off += n;
        } while (off < data.Length);
    }

    // ---- requests ----

    void PreLogin()
    {
        // VERSION 11.0.3128, ENCRYPTION not supported, INSTOPT ok, MARS off (the client then runs without MARS)
        var options = new (byte Token, byte[] Data)[] { (0, new byte[] { 11, 0, 0x0C, 0x38, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (4, new byte[] { 0 }) };
        Reply(w =>
        {
            int offset = options.Length * 5 + 1;
            foreach (var (token, data) in options)
            {
                w.Write(token);
                w.Write((byte)(offset >> 8));
                w.Write((byte)offset);
                w.Write((byte)0);
                w.Write((byte)data.Length);
                offset += data.Length;
            }
            w.Write((byte)0xFF);
            foreach (var (_, data) in options)
                w.Write(data);
        });
    }

    /// <summary>
    /// Only the catalog and the requested packet size are read from LOGIN7; the user name and
    /// password are never looked at, so any login succeeds, unlike SQL Server, which authenticates
    /// it.
    /// </summary>
    void Login(byte[] p)
    {
        string Field(int at) => Encoding.Unicode.GetString(p, BitConverter.ToUInt16(p, at), BitConverter.ToUInt16(p, at + 2) * 2);
        string database = Field(68);
        if (database.Length == 0)
            database = "master";
        int requested = BitConverter.ToInt32(p, 8);
        try
        {
            session = new TSqlSession(pg, database, recreate: false);
        }
        catch (Exception e)
        {
            Console.WriteLine("login to " + database + " failed: " + e.Message);
            Reply(w => Fail(w, 0xFD, new TSqlException("Cannot open database \"" + database + "\" requested by the login. " + e.Message, 4060)));
            return;
        }
        Reply(w =>
        {
            EnvChange(w, 1, database, "master");
            EnvChange(w, 7, Collation, Array.Empty<byte>());
            EnvChange(w, 2, "us_english", "");
            var ack = new MemoryStream();
            var a = new BinaryWriter(ack);
            a.Write((byte)1);
            a.Write(new byte[] { 0x74, 0, 0, 4 });
            BVarchar(a, "Microsoft SQL Server");
            a.Write(new byte[] { 11, 0, 0x0C, 0x38 });
            w.Write((byte)0xAD);
            w.Write((ushort)ack.Length);
            w.Write(ack.ToArray());
            EnvChange(w, 4, requested.ToString(), packetSize.ToString());
            Done(w, 0xFD, 0, 0, 0);
        });
        packetSize = Math.Clamp(requested, 512, 32767);
    }

    void Batch(byte[] p)
    {
        int start = BitConverter.ToInt32(p, 0);   // after ALL_HEADERS
        Execute(Encoding.Unicode.GetString(p, start, p.Length - start), new Dictionary<string, SqlVar>(), rpc: false);
    }

    void Rpc(byte[] p)
    {
        int i = BitConverter.ToInt32(p, 0);
        int nameLength = BitConverter.ToUInt16(p, i);
        i += 2;
        string proc;
        if (nameLength == 0xFFFF)
        {
            int id = BitConverter.ToUInt16(p, i);
            proc = id == 10 ? "sp_executesql" : "procedure id " + id;
            i += 2;
        }
        else
        {
            proc = Encoding.Unicode.GetString(p, i, nameLength * 2);
            i += nameLength * 2;
        }
        i += 2;   // option flags
        var values = new List<(string Name, SqlVar Value)>();
        try
        {
            while (i < p.Length && p[i] != 0x80 && p[i] != 0xFF)
            {
                int n = p[i++];
                string name = Encoding.Unicode.GetString(p, i, n * 2);
                i += n * 2 + 1;   // name, status flags
                values.Add((name, ReadValue(p, ref i)));
            }
            // Only sp_executesql runs, whether named or sent as procedure ID 10. Any other
            // procedure, including stored procedures that SQL Server would execute, fails with
            // error 2812.
            if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0)
                throw new TSqlException("Could not find stored procedure '" + proc + "'.", 2812);
        }
        catch (TSqlException e)
        {
            Reply(w => Fail(w, 0xFE, e));
            return;
        }
        var parameters = new Dictionary<string, SqlVar>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in values.Skip(2))
            parameters[name] = value;
        Execute((string)values[0].Value.Value, parameters, rpc: true);
    }

    void Execute(string sql, Dictionary<string, SqlVar> parameters, bool rpc)
    {
        if (Program.Verbose)
            Console.WriteLine("[" + session.Database + "] " + sql + (parameters.Count > 0 ? "  -- " + string.Join(", ", parameters.Select(x => x.Key + "=" + x.Value.Value)) : ""));
        string database = session.Database;
        Exception error = null;
        try
        {
            session.Execute(sql, parameters);
        }
        catch (Exception e)
        {
            error = e;
            Console.WriteLine("error: " + e.Message + Environment.NewLine + "  T-SQL: " + sql.Trim() + Environment.NewLine + "  PostgreSQL: " + session.LastSql);
        }
        Reply(w =>
        {
            byte done = rpc ? (byte)0xFF : (byte)0xFD;
            foreach (var rs in session.Results)
            {
                var one = new MemoryStream();   // a value that cannot be sent ends the reply with an error, not half a row
                var o = new BinaryWriter(one);
                try
                {
                    if (rs.Names != null)
                        WriteResultSet(o, rs);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message + Environment.NewLine + "  T-SQL: " + sql.Trim());
                    error ??= e;
                    break;
                }
                Done(o, done, (ushort)(rs.Count >= 0 ? 0x11 : 0x01), rs.CurCmd, Math.Max(rs.Count, 0));
                w.Write(one.ToArray());
            }
            if (session.Database != database)
                EnvChange(w, 1, session.Database, database);
            if (error != null)
                Error(w, error);
            if (rpc)
            {
                w.Write((byte)0x79);
                w.Write(0);
            }
            Done(w, rpc ? (byte)0xFE : (byte)0xFD, (ushort)(error != null ? 2 : 0), 0, 0);
        });
    }

    void Transaction(byte[] p)
    {
        int i = BitConverter.ToInt32(p, 0);
        int request = BitConverter.ToUInt16(p, i);
        i += 2;
        Reply(w =>
        {
            try
            {
                switch (request)
                {
                    case 5:   // TM_BEGIN_XACT
                        Begin(w);
                        break;
                    case 7:   // TM_COMMIT_XACT
                    case 8:   // TM_ROLLBACK_XACT
                        if (request == 7)
                            session.Commit();
                        else
                            session.Rollback();
                        EnvChange(w, (byte)(request == 7 ? 9 : 10), Array.Empty<byte>(), transactionId);
                        i += 1 + p[i] * 2;   // transaction name
                        if (i < p.Length && (p[i] & 1) != 0)   // and begin a new one
                            Begin(w);
                        break;
                    // Only begin, commit and rollback are handled. Save-point and
                    // distributed-transaction requests, which SQL Server supports, fail with error
                    // 3933.
                    default:
                        throw new TSqlException("Transaction manager request " + request + " is not supported.", 3933);
                }
                Done(w, 0xFD, 0, 0, 0);
            }
            catch (Exception e)
            {
                Console.WriteLine("transaction request " + request + ": " + e.Message);
                Fail(w, 0xFD, e);
            }
        });
    }

    void Begin(BinaryWriter w)
    {
        session.Begin();
        transactionId = BitConverter.GetBytes(Interlocked.Increment(ref transactionIds));
        EnvChange(w, 8, transactionId, Array.Empty<byte>());
    }

    // ---- parameter values (TYPE_INFO + value) ----

    SqlVar ReadValue(byte[] p, ref int i)
    {
        byte type = p[i++];
        object value;
        NpgsqlDbType pgType;
        int length;
        switch (type)
        {
            case 0x26:   // INTN
                i++;
                length = p[i++];
                pgType = length == 8 ? NpgsqlDbType.Bigint : NpgsqlDbType.Integer;
                value = length switch
                {
                    0 => null,
                    1 => (int)p[i],
                    2 => (int)BitConverter.ToInt16(p, i),
                    4 => BitConverter.ToInt32(p, i),
                    _ => BitConverter.ToInt64(p, i)
                };
                i += length;
                break;
            case 0x68:   // BITN
                i++;
                length = p[i++];
                pgType = NpgsqlDbType.Smallint;
                value = length == 0 ? null : (short)(p[i] != 0 ? 1 : 0);
                i += length;
                break;
            case 0x6D:   // FLTN
                i++;
                length = p[i++];
                pgType = NpgsqlDbType.Double;
                value = length switch { 0 => null, 4 => (double)BitConverter.ToSingle(p, i), _ => BitConverter.ToDouble(p, i) };
                i += length;
                break;
            case 0x6F:   // DATETIMN
                i++;
                length = p[i++];
                pgType = NpgsqlDbType.Timestamp;
                value = length == 0 ? null
                    : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(p, i)).AddTicks((long)Math.Round(BitConverter.ToUInt32(p, i + 4) * (TimeSpan.TicksPerSecond / 300.0)));
                i += length;
                break;
            case 0x6A:   // DECIMALN
            case 0x6C:   // NUMERICN
            {
                byte scale = p[i + 2];
                i += 3;
                length = p[i++];
                pgType = NpgsqlDbType.Numeric;
                if (length == 0)
                {
                    value = null;
                    break;
                }
                var magnitude = new BigInteger(p.AsSpan(i + 1, length - 1), isUnsigned: true);
                decimal d = (decimal)magnitude / (decimal)BigInteger.Pow(10, scale);
                value = p[i] == 1 ? d : -d;
                i += length;
                break;
            }
            case 0x2A:   // DATETIME2N
            {
                int scale = p[i++];
                length = p[i++];
                pgType = NpgsqlDbType.Timestamp;
                if (length == 0)
                {
                    value = null;
                    break;
                }
                long units = 0;
                for (int k = length - 4; k >= 0; k--)
                    units = units << 8 | p[i + k];
                int days = p[i + length - 3] | p[i + length - 2] << 8 | p[i + length - 1] << 16;
                value = new DateTime(1, 1, 1).AddDays(days).AddTicks(units * (long)Math.Pow(10, 7 - scale));
                i += length;
                break;
            }
            case 0xE7:   // NVARCHAR
            case 0xEF:   // NCHAR
            {
                int max = BitConverter.ToUInt16(p, i);
                i += 7;   // max length, collation
                byte[] bytes = max == 0xFFFF ? ReadPlp(p, ref i) : ReadShort(p, ref i);
                pgType = NpgsqlDbType.Unknown;
                value = bytes == null ? null : Encoding.Unicode.GetString(bytes);
                break;
            }
            // Only the integer, bit, float, datetime, datetime2, decimal/numeric and
            // nvarchar/nchar parameter types above are read. Others, such as varbinary,
            // uniqueidentifier, date or money, fail with 8016, though SQL Server accepts them.
            default:
                throw new TSqlException("Parameter type 0x" + type.ToString("X2") + " is not supported by this SQL Server stand-in.", 8016);
        }
        return new SqlVar { Type = pgType, Value = value };
    }

    static byte[] ReadShort(byte[] p, ref int i)
    {
        int length = BitConverter.ToUInt16(p, i);
        i += 2;
        if (length == 0xFFFF)
            return null;
        var bytes = p.AsSpan(i, length).ToArray();
        i += length;
        return bytes;
    }

    static byte[] ReadPlp(byte[] p, ref int i)
    {
        ulong total = BitConverter.ToUInt64(p, i);
        i += 8;
        if (total == ulong.MaxValue)
            return null;
        var ms = new MemoryStream();
        while (true)
        {
            int chunk = BitConverter.ToInt32(p, i);
            i += 4;
            if (chunk == 0)
                return ms.ToArray();
            ms.Write(p, i, chunk);
            i += chunk;
        }
    }

    // ---- tokens ----

    static void BVarchar(BinaryWriter w, string s)
    {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    static void Done(BinaryWriter w, byte token, ushort status, ushort curCmd, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write(curCmd);
        w.Write(count);
    }

    static void EnvChange(BinaryWriter w, byte type, string newValue, string oldValue)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
        w.Write(type);
        BVarchar(w, newValue);
        BVarchar(w, oldValue);
    }

    static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(3 + newValue.Length + oldValue.Length));
        w.Write(type);
        w.Write((byte)newValue.Length);
        w.Write(newValue);
        w.Write((byte)oldValue.Length);
        w.Write(oldValue);
    }

    static void Fail(BinaryWriter w, byte doneToken, Exception e)
    {
        Error(w, e);
        Done(w, doneToken, 2, 0, 0);
    }

    // An ERROR token (class 16) that the client throws as SqlException with the reason.
    static void Error(BinaryWriter w, Exception e)
    {
        int number = e switch
        {
            TSqlException x => x.Number,
            PostgresException p => p.SqlState switch
            {
                "23505" => 2627, "23502" => 515, "23503" => 547, "42P01" => 208, "42703" => 207, "42883" => 195,
                "22P02" => 245, "22003" => 8115, "22001" => 8152, "40P01" => 1205, "42601" => 102, _ => 50000
            },
            _ => 50000
        };
        string message = e is PostgresException pe ? pe.MessageText + (pe.Detail != null ? " (" + pe.Detail + ")" : "") : e.Message;
        if (message.Length > 2000)
            message = message.Substring(0, 2000);
        var body = new MemoryStream();
        var b = new BinaryWriter(body);
        b.Write(number);
        b.Write((byte)1);
        b.Write((byte)16);
        b.Write((ushort)message.Length);
        b.Write(Encoding.Unicode.GetBytes(message));
        BVarchar(b, "QFS-SQL");
        BVarchar(b, "");
        b.Write(1);
        w.Write((byte)0xAA);
        w.Write((ushort)body.Length);
        w.Write(body.ToArray());
    }

    // ---- result sets: the SQL Server type of each PostgreSQL column ----

    sealed record Column(byte Type, int Length, byte Precision, byte Scale);

    static Column ColumnType(string pgType, List<object[]> rows, int index)
    {
        string name = pgType.Split('(')[0].Trim();
        int[] mods = pgType.Contains('(')
            ? pgType[(pgType.IndexOf('(') + 1)..pgType.IndexOf(')')].Split(',').Select(x => int.Parse(x.Trim())).ToArray()
            : Array.Empty<int>();
        // Column types come from the PostgreSQL result, not from a declared SQL Server type. An
        // unconstrained numeric gets precision 38 and the largest scale in the returned rows, at
        // most 20. Every timestamp is sent as datetime in 1/300-second ticks. A string with no
        // length, or one over 4000, becomes nvarchar(max).
        switch (name)
        {
            case "integer": return new Column(0x26, 4, 0, 0);
            case "bigint": return new Column(0x26, 8, 0, 0);
            case "smallint":
            case "boolean": return new Column(0x68, 1, 0, 0);
            case "double precision": return new Column(0x6D, 8, 0, 0);
            case "real": return new Column(0x6D, 4, 0, 0);
            case "numeric":
                if (mods.Length == 2)
                    return new Column(0x6A, 17, (byte)mods[0], (byte)mods[1]);
                int scale = rows.Where(r => r[index] != null).Select(r => (int)((decimal)r[index]).Scale).DefaultIfEmpty(0).Max();
                return new Column(0x6A, 17, 38, (byte)Math.Min(scale, 20));
            case "timestamp":   // timestamp(3) without time zone
            case "timestamp without time zone": return new Column(0x6F, 8, 0, 0);
            case "character varying":
            case "character":
                return mods.Length == 1 && mods[0] <= 4000 ? new Column(0xE7, mods[0] * 2, 0, 0) : new Column(0xE7, 0xFFFF, 0, 0);
            default: return new Column(0xE7, 0xFFFF, 0, 0);   // text and anything else: nvarchar(max)
        }
    }

    static void WriteResultSet(BinaryWriter w, ResultSet rs)
    {
        var columns = rs.PgTypes.Select((type, k) => ColumnType(type, rs.Rows, k)).ToArray();
        w.Write((byte)0x81);
        w.Write((ushort)columns.Length);
        for (int k = 0; k < columns.Length; k++)
        {
            var c = columns[k];
            w.Write(0);               // user type
            w.Write((ushort)0x0009);  // nullable, updatable unknown
            w.Write(c.Type);
            switch (c.Type)
            {
                case 0x6A:
                    w.Write((byte)17);
                    w.Write(c.Precision);
                    w.Write(c.Scale);
                    break;
                case 0xE7:
                    w.Write((ushort)c.Length);
                    w.Write(Collation);
                    break;
                default:
                    w.Write((byte)c.Length);
                    break;
            }
            BVarchar(w, rs.Names[k]);
        }
        foreach (var row in rs.Rows)
        {
            w.Write((byte)0xD1);
            for (int k = 0; k < columns.Length; k++)
                WriteValue(w, columns[k], row[k]);
        }
    }

    static void WriteValue(BinaryWriter w, Column c, object v)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        if (v == null)
        {
            if (c.Length == 0xFFFF)
                w.Write(ulong.MaxValue);
            else if (c.Type == 0xE7)
                w.Write((ushort)0xFFFF);
            else
                w.Write((byte)0);
            return;
        }
        switch (c.Type)
        {
            case 0x26:
                w.Write((byte)c.Length);
                if (c.Length == 8)
                    w.Write(Convert.ToInt64(v));
                else
                    w.Write(Convert.ToInt32(v));
                break;
            case 0x68:
                w.Write((byte)1);
                w.Write((byte)(v is bool b ? (b ? 1 : 0) : Convert.ToInt64(v) != 0 ? 1 : 0));
                break;
            case 0x6D:
                w.Write((byte)c.Length);
                if (c.Length == 8)
                    w.Write(Convert.ToDouble(v));
                else
                    w.Write(Convert.ToSingle(v));
                break;
            case 0x6A:
            {
                decimal d = decimal.Round(Convert.ToDecimal(v), c.Scale, MidpointRounding.AwayFromZero);
                var units = BigInteger.Parse(Math.Abs(d).ToString("F" + c.Scale, inv).Replace(".", ""), inv);
                var bytes = new byte[16];
                units.TryWriteBytes(bytes, out _, isUnsigned: true);
                w.Write((byte)17);
                w.Write((byte)(d < 0 ? 0 : 1));
                w.Write(bytes);
                break;
            }
            case 0x6F:
            {
                var dt = Convert.ToDateTime(v);
                int days = (dt.Date - new DateTime(1900, 1, 1)).Days;
                long ticks = (long)Math.Round(dt.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0));
                if (ticks >= 300L * 86400)
                {
                    days++;
                    ticks = 0;
                }
                w.Write((byte)8);
                w.Write(days);
                w.Write((uint)ticks);
                break;
            }
            default:
            {
                byte[] bytes = Encoding.Unicode.GetBytes(v as string ?? Convert.ToString(v, inv));
                if (c.Length == 0xFFFF)
                {
                    w.Write((ulong)bytes.Length);
                    if (bytes.Length > 0)
                    {
                        w.Write(bytes.Length);
                        w.Write(bytes);
                    }
                    w.Write(0);
                }
                else
                {
                    w.Write((ushort)bytes.Length);
                    w.Write(bytes);
                }
                break;
            }
        }
    }
}
