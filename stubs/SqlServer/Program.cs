// Stand-in for SQL Server, which can't be had here: a small TDS 7.4 listener on 127.0.0.1 that
// hands every statement to SQLite. It speaks what the module's client (Mono's System.Data.SqlClient)
// sends: PRELOGIN without encryption, LOGIN7, SQL batches, RPC sp_executesql with typed parameters
// and transaction manager requests, and answers with typed result sets, row counts and errors.
// Usage: SqlServer <port> <database file> <T-SQL schema file>
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

static class Program
{
    static void Main(string[] args)
    {
        int port = int.Parse(args[0]);
        string cs = new SqliteConnectionStringBuilder { DataSource = args[1], DefaultTimeout = 60 }.ToString();
        bool isNew = !File.Exists(args[1]);
        using (var db = new SqliteConnection(cs))
        {
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = (isNew ? File.ReadAllText(args[2]) + ";" : "") + "PRAGMA journal_mode=WAL;";
            cmd.ExecuteNonQuery();
        }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => new Session(client, cs).Run()) { IsBackground = true }.Start();
        }
    }
}

class Session
{
    const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly DateTime Epoch = new DateTime(1900, 1, 1);
    static long _lastTransaction;

    readonly TcpClient _client;
    readonly NetworkStream _stream;
    readonly SqliteConnection _db;
    readonly MemoryStream _out = new MemoryStream();
    readonly BinaryWriter _w;
    int _packetSize = 4096;
    long _transaction;      // the client's open transaction, 0 when none
    bool _writeLocked;      // SQLite's transaction, begun at the transaction's first write

    public Session(TcpClient client, string cs)
    {
        _client = client;
        _stream = client.GetStream();
        _w = new BinaryWriter(_out, Encoding.Unicode);
        _db = new SqliteConnection(cs);
        _db.Open();
        _db.CreateFunction("DATEADD", (string unit, long n, string date) => date == null ? null : DateAdd(unit, n, Parse(date)).ToString(DateFormat, CultureInfo.InvariantCulture));
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, status, payload) = ReadMessage();
                if (payload == null) break;
                if ((status & 0x08) != 0)
                {
                    // The pool hands the connection on: what the last user left open is rolled back.
                    EndTransaction("ROLLBACK");
                    EnvChange(18, new byte[0], new byte[0]);
                }
                var r = new BinaryReader(new MemoryStream(payload), Encoding.Unicode);
                switch (type)
                {
                    case 0x12: PreLogin(); break;
                    case 0x10: Login(r); break;
                    case 0x01: SkipHeaders(r); Execute(Encoding.Unicode.GetString(payload, (int)r.BaseStream.Position, payload.Length - (int)r.BaseStream.Position), new List<(string, object)>(), false); break;
                    case 0x03: SkipHeaders(r); Rpc(r); break;
                    case 0x0E: SkipHeaders(r); TransactionRequest(r); break;
                    case 0x06: Done(0xFD, 0x20, 0, 0); break;
                }
                Send();
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
        finally
        {
            EndTransaction("ROLLBACK");
            _db.Dispose();
            _client.Dispose();
        }
    }

    (byte, byte, byte[]) ReadMessage()
    {
        var payload = new MemoryStream();
        byte type = 0, status = 0;
        bool first = true;
        byte[] header = new byte[8];
        while (true)
        {
            if (!ReadExactly(header)) return (0, 0, null);
            if (first) { type = header[0]; status = header[1]; first = false; }
            byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
            if (!ReadExactly(body)) return (0, 0, null);
            payload.Write(body);
            if ((header[1] & 0x01) != 0) return (type, status, payload.ToArray());
        }
    }

    bool ReadExactly(byte[] buffer)
    {
        return _stream.ReadAtLeast(buffer, buffer.Length, false) == buffer.Length;
    }

    void Send()
    {
        byte[] data = _out.ToArray();
        if (data.Length == 0) return;
        _out.SetLength(0);
        int offset = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(_packetSize - 8, data.Length - offset);
            bool last = offset + n >= data.Length;
            byte[] packet = new byte[n + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(last ? 1 : 0);
            packet[2] = (byte)((n + 8) >> 8);
            packet[3] = (byte)(n + 8);
            packet[6] = id++;
            Array.Copy(data, offset, packet, 8, n);
            _stream.Write(packet);
            offset += n;
        } while (offset < data.Length);
    }

    static void SkipHeaders(BinaryReader r)
    {
        int total = r.ReadInt32();
        r.BaseStream.Position += total - 4;
    }

    void PreLogin()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off), then their data.
        byte[][] options = { new byte[] { 12, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            _w.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
            offset += options[i].Length;
        }
        _w.Write((byte)0xFF);
        foreach (byte[] o in options) _w.Write(o);
    }

    void Login(BinaryReader r)
    {
        // The LOGIN7 fields after the requested packet size, user name and password among them,
        // are never read, so every login succeeds, unlike SQL Server, which checks the credentials
        // and refuses a wrong password.
        r.ReadInt32();
        r.ReadInt32();
        int requested = r.ReadInt32();
        // The database named back to the client is always this fixed one, whatever database the
        // login asked for, and every session works on the one SQLite file, unlike SQL Server,
        // which switches to the requested database.
        EnvChange(1, Chars("FUMS"), Chars("master"));
        EnvChange(7, Collation, new byte[0]);
        EnvChange(2, Chars("us_english"), new byte[0]);
        byte[] name = Encoding.Unicode.GetBytes("SQL Server stand-in");
        _w.Write((byte)0xAD);
        _w.Write((ushort)(1 + 4 + 1 + name.Length + 4));
        _w.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04, (byte)(name.Length / 2) });
        _w.Write(name);
        _w.Write(new byte[] { 12, 0, 0, 0 });
        int size = requested >= 512 && requested <= 32767 ? requested : 4096;
        EnvChange(4, Chars(size.ToString()), Chars(_packetSize.ToString()));
        Done(0xFD, 0, 0, 0);
        Send();
        _packetSize = size;
    }

    static byte[] Chars(string s)
    {
        return Encoding.Unicode.GetBytes(s);
    }

    void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        // Strings go as B_VARCHAR (length in characters), binary values as B_VARBYTE.
        bool chars = type == 1 || type == 2 || type == 4;
        _w.Write((byte)0xE3);
        _w.Write((ushort)(3 + newValue.Length + oldValue.Length));
        _w.Write(type);
        _w.Write((byte)(chars ? newValue.Length / 2 : newValue.Length));
        _w.Write(newValue);
        _w.Write((byte)(chars ? oldValue.Length / 2 : oldValue.Length));
        _w.Write(oldValue);
    }

    void Done(byte token, ushort status, ushort command, long count)
    {
        _w.Write(token);
        _w.Write(status);
        _w.Write(command);
        _w.Write(count);
    }

    void Error(string message)
    {
        byte[] text = Encoding.Unicode.GetBytes(message);
        byte[] server = Encoding.Unicode.GetBytes("stand-in");
        _w.Write((byte)0xAA);
        _w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
        _w.Write(50000);
        _w.Write((byte)1);
        _w.Write((byte)16);
        _w.Write((ushort)(text.Length / 2));
        _w.Write(text);
        _w.Write((byte)(server.Length / 2));
        _w.Write(server);
        _w.Write((byte)0);
        _w.Write(1);
    }

    void TransactionRequest(BinaryReader r)
    {
        ushort request = r.ReadUInt16();
        byte[] old = BitConverter.GetBytes(_transaction);
        if (request == 5)
        {
            _transaction = Interlocked.Increment(ref _lastTransaction);
            EnvChange(8, BitConverter.GetBytes(_transaction), new byte[0]);
        }
        else if (request == 7 || request == 8)
        {
            try
            {
                EndTransaction(request == 7 ? "COMMIT" : "ROLLBACK");
            }
            catch (SqliteException e)
            {
                Error(e.Message);
                Done(0xFD, 0x02, 0, 0);
                return;
            }
            EnvChange((byte)(request == 7 ? 9 : 10), new byte[0], old);
        }
        Done(0xFD, 0, 0, 0);
    }

    void EndTransaction(string statement)
    {
        _transaction = 0;
        if (!_writeLocked) return;
        _writeLocked = false;
        Run(statement);
    }

    void Run(string statement)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = statement;
        cmd.ExecuteNonQuery();
    }

    void Rpc(BinaryReader r)
    {
        ushort nameLength = r.ReadUInt16();
        string proc = nameLength == 0xFFFF ? r.ReadUInt16().ToString() : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
        r.ReadUInt16();
        var parameters = new List<(string, object)>();
        // Parameters run to the end of the message or to the next request's separator (0xFF or 0x80).
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            byte next = r.ReadByte();
            if (next == 0xFF || next == 0x80) break;
            r.BaseStream.Position--;
            string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte();
            parameters.Add((name, ReadValue(r)));
        }
        // Only sp_executesql, by name or by procedure id 10, is run: its first parameter is the
        // statement, the second, the parameter declarations, is skipped and the rest are bound.
        // Any other procedure gets an error here, where SQL Server would execute it.
        if ((proc == "10" || proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) && parameters.Count > 0)
        {
            Execute((string)parameters[0].Item2, parameters.Skip(2).ToList(), true);
        }
        else
        {
            Error("Only sp_executesql is served: " + proc);
            Done(0xFE, 0x02, 0, 0);
        }
    }

    static object ReadValue(BinaryReader r)
    {
        byte type = r.ReadByte();
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24:
            {
                r.ReadByte();
                int len = r.ReadByte();
                if (len == 0) return null;
                byte[] b = r.ReadBytes(len);
                switch (type)
                {
                    case 0x26: return len == 1 ? b[0] : len == 2 ? BitConverter.ToInt16(b) : len == 4 ? BitConverter.ToInt32(b) : BitConverter.ToInt64(b);
                    case 0x68: return b[0] != 0;
                    case 0x6D: return len == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
                    case 0x24: return new Guid(b).ToString();
                    default: return len == 4
                        ? Epoch.AddDays(BitConverter.ToUInt16(b)).AddMinutes(BitConverter.ToUInt16(b, 2))
                        : Epoch.AddDays(BitConverter.ToInt32(b)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) * 10 / 3.0));
                }
            }
            case 0x6A: case 0x6C:
            {
                r.ReadBytes(2);
                byte scale = r.ReadByte();
                int len = r.ReadByte();
                if (len == 0) return null;
                bool positive = r.ReadByte() == 1;
                byte[] m = r.ReadBytes(len - 1);
                decimal value = 0;
                for (int i = m.Length - 1; i >= 0; i--) value = value * 256 + m[i];
                value /= (decimal)Math.Pow(10, scale);
                // A decimal or numeric parameter is handed on as a double, so a value such as 0.1
                // loses its exactness, unlike SQL Server, which keeps decimals exact to their
                // declared scale.
                return (double)(positive ? value : -value);
            }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
            {
                ushort max = r.ReadUInt16();
                bool text = type != 0xA5 && type != 0xAD;
                if (text) r.ReadBytes(5);
                byte[] b;
                if (max == 0xFFFF)
                {
                    b = ReadPlp(r);
                }
                else
                {
                    ushort len = r.ReadUInt16();
                    b = len == 0xFFFF ? null : r.ReadBytes(len);
                }
                return b == null || !text ? b : (type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.Latin1).GetString(b);
            }
            case 0x63: case 0x23: case 0x22:
            {
                r.ReadInt32();
                if (type != 0x22) r.ReadBytes(5);
                int len = r.ReadInt32();
                if (len < 0) return null;
                byte[] b = r.ReadBytes(len);
                return type == 0x22 ? b : (type == 0x63 ? Encoding.Unicode : Encoding.Latin1).GetString(b);
            }
            default:
                // A parameter type without a case here, such as datetime2, date or time, throws
                // past Execute's catch into Run, so the session ends, unlike SQL Server, which
                // accepts these types.
                throw new NotSupportedException($"parameter type 0x{type:X2}");
        }
    }

    static byte[] ReadPlp(BinaryReader r)
    {
        if (r.ReadUInt64() == ulong.MaxValue) return null;
        var b = new MemoryStream();
        for (uint chunk; (chunk = r.ReadUInt32()) != 0;) b.Write(r.ReadBytes((int)chunk));
        return b.ToArray();
    }

    void Execute(string sql, List<(string, object)> parameters, bool rpc)
    {
        byte done = rpc ? (byte)0xFF : (byte)0xFD;
        try
        {
            sql = Translate(sql);
            if (_transaction != 0 && !_writeLocked && Regex.IsMatch(sql, @"\b(INSERT|UPDATE|DELETE)\b", RegexOptions.IgnoreCase))
            {
                // SQL Server locks rows where SQLite locks the file: the lock is taken at the
                // transaction's first write, so its reads before that run as statements of their own.
                Run("BEGIN IMMEDIATE");
                _writeLocked = true;
            }
            using var cmd = _db.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (name, value) in parameters)
            {
                cmd.Parameters.AddWithValue(name, value switch
                {
                    null => DBNull.Value,
                    DateTime d => d.ToString(DateFormat, CultureInfo.InvariantCulture),
                    bool b => b ? 1 : 0,
                    _ => value
                });
            }
            using var reader = cmd.ExecuteReader();
            do
            {
                if (reader.FieldCount > 0) WriteResult(reader, done);
            } while (reader.NextResult());
            if (rpc)
            {
                _w.Write((byte)0x79);
                _w.Write(0);
                Done(0xFE, 0x10, 0xE0, Math.Max(reader.RecordsAffected, 0));
            }
            else
            {
                Done(0xFD, 0x10, 0, Math.Max(reader.RecordsAffected, 0));
            }
        }
        catch (Exception e) when (e is SqliteException || e is InvalidOperationException || e is FormatException)
        {
            Error(e.Message);
            Done(rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0);
        }
    }

    /// <summary>The T-SQL that the module holds, in SQLite's words.</summary>
    static string Translate(string sql)
    {
        // Only TOP n, ISNULL and DATEADD are rewritten, and statements on separate lines are
        // split. Any other T-SQL reaches SQLite unchanged and fails there if SQLite lacks it,
        // unlike on SQL Server.
        var top = Regex.Match(sql, @"\bSELECT\s+TOP\s+(\d+)\b", RegexOptions.IgnoreCase);
        if (top.Success)
        {
            sql = sql.Remove(top.Index, top.Length).Insert(top.Index, "SELECT");
            sql = sql.TrimEnd(' ', '\t', '\r', '\n', ';') + "\nLIMIT " + top.Groups[1].Value;
        }
        sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bDATEADD\s*\(\s*(\w+)\s*,", "DATEADD('$1',", RegexOptions.IgnoreCase);
        // Statements on lines of their own, without semicolons, are ended where the next begins.
        return Regex.Replace(sql, @"(?<!(^|;|\bUNION|\bALL|\bINTO\s+\w+|\()\s*)(\s*\n\s*)(?=(SELECT|INSERT|UPDATE|DELETE)\b)", ";$2", RegexOptions.IgnoreCase);
    }

    static DateTime DateAdd(string unit, long n, DateTime date)
    {
        switch (unit.ToLowerInvariant())
        {
            case "yy": case "yyyy": case "year": return date.AddYears((int)n);
            case "mm": case "m": case "month": return date.AddMonths((int)n);
            case "hh": case "hour": return date.AddHours(n);
            case "mi": case "n": case "minute": return date.AddMinutes(n);
            case "ss": case "s": case "second": return date.AddSeconds(n);
            // Units without a case of their own, such as week, quarter and millisecond, add days
            // here: DATEADD(week, 2, d) adds 2 days, where SQL Server adds 14.
            default: return date.AddDays(n);
        }
    }

    static DateTime Parse(object value)
    {
        return value is string s ? DateTime.Parse(s, CultureInfo.InvariantCulture) : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
    }

    enum Kind { Int, BigInt, Float, Bit, DateTime, Text }

    void WriteResult(SqliteDataReader reader, byte done)
    {
        int n = reader.FieldCount;
        var declared = new string[n];
        for (int i = 0; i < n; i++)
        {
            try { declared[i] = reader.GetDataTypeName(i).ToLowerInvariant(); }
            catch (InvalidOperationException) { declared[i] = "text"; }
        }
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[n];
            reader.GetValues(row);
            rows.Add(row);
        }
        var kinds = new Kind[n];
        for (int i = 0; i < n; i++)
        {
            string d = declared[i];
            object sample = rows.Select(row => row[i]).FirstOrDefault(v => v is not DBNull);
            bool wide = rows.Any(row => row[i] is long l && (l > int.MaxValue || l < int.MinValue));
            // Column types are guessed from SQLite's declared type names and the values read. An
            // integer column goes out as int unless some value in this result lies outside int's
            // range, every text column goes out as nvarchar(max) and every floating column as
            // float. SQL Server instead reports each column's declared type and length.
            kinds[i] = d.Contains("int") ? (wide ? Kind.BigInt : Kind.Int)
                : d.Contains("date") || d.Contains("time") ? Kind.DateTime
                : d.Contains("bit") ? Kind.Bit
                : d.Contains("real") || d.Contains("floa") || d.Contains("doub") ? Kind.Float
                : d.Contains("char") || d.Contains("text") ? Kind.Text
                : sample is long ? (wide ? Kind.BigInt : Kind.Int)
                : sample is double ? Kind.Float
                : Kind.Text;
        }
        _w.Write((byte)0x81);
        _w.Write((ushort)n);
        for (int i = 0; i < n; i++)
        {
            _w.Write(0);
            _w.Write((ushort)0x0001);
            switch (kinds[i])
            {
                case Kind.Int: _w.Write(new byte[] { 0x26, 4 }); break;
                case Kind.BigInt: _w.Write(new byte[] { 0x26, 8 }); break;
                case Kind.Float: _w.Write(new byte[] { 0x6D, 8 }); break;
                case Kind.Bit: _w.Write(new byte[] { 0x68, 1 }); break;
                case Kind.DateTime: _w.Write(new byte[] { 0x6F, 8 }); break;
                default: _w.Write(new byte[] { 0xE7, 0xFF, 0xFF }); _w.Write(Collation); break;
            }
            string name = reader.GetName(i);
            _w.Write((byte)name.Length);
            _w.Write(Encoding.Unicode.GetBytes(name));
        }
        foreach (object[] row in rows)
        {
            _w.Write((byte)0xD1);
            for (int i = 0; i < n; i++) WriteValue(kinds[i], row[i]);
        }
        Done(done, 0x11, 0xC1, rows.Count);
    }

    void WriteValue(Kind kind, object value)
    {
        if (value is DBNull)
        {
            if (kind == Kind.Text) _w.Write(ulong.MaxValue);
            else _w.Write((byte)0);
            return;
        }
        switch (kind)
        {
            case Kind.Int: _w.Write((byte)4); _w.Write(Convert.ToInt32(value, CultureInfo.InvariantCulture)); break;
            case Kind.BigInt: _w.Write((byte)8); _w.Write(Convert.ToInt64(value, CultureInfo.InvariantCulture)); break;
            case Kind.Float: _w.Write((byte)8); _w.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture)); break;
            case Kind.Bit: _w.Write((byte)1); _w.Write((byte)(Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0 ? 1 : 0)); break;
            case Kind.DateTime:
                DateTime d = Parse(value);
                _w.Write((byte)8);
                _w.Write((d.Date - Epoch).Days);
                _w.Write((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
                break;
            default:
                byte[] b = value is byte[] raw ? raw : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                _w.Write((ulong)b.Length);
                if (b.Length > 0)
                {
                    _w.Write(b.Length);
                    _w.Write(b);
                }
                _w.Write(0);
                break;
        }
    }
}
