// Stand-in for SQL Server, which cannot be had on these machines. It speaks as much TDS (MS-TDS) as
// System.Data.SqlClient needs and hands the SQL to SQLite: one file <name>.db a database in the data folder.
// Usage: SqlServer <data folder> [port, default 1433]; it listens on 127.0.0.1.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

string dataFolder = Path.GetFullPath(args.Length > 0 ? args[0] : "data");
int port = args.Length > 1 ? int.Parse(args[1]) : 1433;
Directory.CreateDirectory(dataFolder);
TdsSession.Open(dataFolder, "master", SqliteOpenMode.ReadWriteCreate).Dispose();

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in on 127.0.0.1,{port}, databases in {dataFolder}");
while (true)
{
    var client = listener.AcceptTcpClient();
    // A thread a connection: pooled connections stay open and idle.
    new Thread(new TdsSession(client, dataFolder).Run) { IsBackground = true }.Start();
}

class TdsSession(TcpClient client, string dataFolder)
{
    const byte Prelogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Attention = 0x06;
    const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;

    readonly NetworkStream stream = client.GetStream();
    SqliteConnection db;

    public static SqliteConnection Open(string folder, string name, SqliteOpenMode mode)
    {
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(folder, name + ".db"),
            Mode = mode
        }.ToString());
        conn.Open();
        return conn;
    }

    public void Run()
    {
        try
        {
            while (ReadMessage(out byte type, out byte[] payload))
            {
                if (type == Prelogin) Send(PreloginAnswer());
                else if (type == Login7) { if (!Login(payload)) return; }
                else if (type == SqlBatch) Send(Batch(payload));
                else if (type == Attention) Send(Done(new Tokens(), DoneAttention, 0));
            }
        }
        catch (Exception) { }
        finally
        {
            db?.Dispose();
            client.Dispose();
        }
    }

    // A message is one or more packets: 8-byte header (type, status, big-endian length, spid, id, window);
    // status bit 0x01 marks the last. The reset flags of a pooled connection's packets are ignored.
    bool ReadMessage(out byte type, out byte[] payload)
    {
        var body = new MemoryStream();
        var header = new byte[8];
        type = 0;
        do
        {
            if (!ReadExactly(header)) { payload = null; return false; }
            type = header[0];
            var part = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadExactly(part)) { payload = null; return false; }
            body.Write(part);
        } while ((header[1] & 0x01) == 0);
        payload = body.ToArray();
        return true;
    }

    bool ReadExactly(byte[] buffer)
    {
        try { stream.ReadExactly(buffer); return true; }
        catch (EndOfStreamException) { return false; }
    }

    void Send(Tokens tokens)
    {
        byte[] data = tokens.ToArray();
        const int size = 4096 - 8;
        byte id = 1;
        for (int offset = 0; offset < data.Length || offset == 0; offset += size)
        {
            int length = Math.Min(size, data.Length - offset);
            bool last = offset + length >= data.Length;
            stream.Write([0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0]);
            stream.Write(data, offset, length);
            if (last) break;
        }
    }

    // VERSION and ENCRYPTION (0x02: not supported), then the terminator.
    static Tokens PreloginAnswer()
    {
        var t = new Tokens();
        t.Write([0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF]);
        t.Write([15, 0, 0x07, 0xD0, 0, 0]);
        t.Write((byte)0x02);
        return t;
    }

    bool Login(byte[] payload)
    {
        // LOGIN7: the database name's offset and length in characters stand at bytes 68 and 70.
        int offset = BitConverter.ToUInt16(payload, 68), length = BitConverter.ToUInt16(payload, 70);
        string name = Encoding.Unicode.GetString(payload, offset, length * 2);
        if (name == "") name = "master";
        var t = new Tokens();
        try
        {
            if (!Regex.IsMatch(name, @"^\w+$")) throw new FileNotFoundException();
            db = Open(dataFolder, name, SqliteOpenMode.ReadWrite);
        }
        catch (Exception)
        {
            Error(t, 4060, 11, $"Cannot open database \"{name}\" requested by the login. The login failed.");
            Send(Done(t, DoneError, 0));
            return false;
        }
        // The catalogue views that the given SQL reads, over this database's own tables.
        Execute("CREATE TEMP VIEW IF NOT EXISTS sysobjects AS SELECT rowid AS id, name FROM main.sqlite_master WHERE type = 'table';" +
                "CREATE TEMP VIEW IF NOT EXISTS syscolumns AS SELECT o.rowid AS id, c.name AS name FROM main.sqlite_master o, " +
                "pragma_table_info(o.name) c WHERE o.type = 'table';");

        // LOGINACK: interface 1 (T-SQL), TDS 7.4, program name, program version.
        var ack = new Tokens();
        ack.Write((byte)1);
        ack.Write([0x74, 0x00, 0x00, 0x04]);
        ack.BVarchar("SqlServer stand-in");
        ack.Write([15, 0, 0, 0]);
        t.Write((byte)0xAD);
        t.Write((ushort)ack.Length);
        t.Write(ack.ToArray());
        Send(Done(t, 0, 0));
        return true;
    }

    void Execute(string sql)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    Tokens Batch(byte[] payload)
    {
        // ALL_HEADERS first: its total length, then the SQL text in UTF-16.
        int headers = BitConverter.ToInt32(payload, 0);
        string sql = Encoding.Unicode.GetString(payload, headers, payload.Length - headers);
        var t = new Tokens();
        try
        {
            var create = Regex.Match(sql, @"^\s*CREATE\s+DATABASE\s+\[?(\w+)\]?\s*;?\s*$", RegexOptions.IgnoreCase);
            if (create.Success)
            {
                if (File.Exists(Path.Combine(dataFolder, create.Groups[1].Value + ".db")))
                    throw new InvalidOperationException($"Database '{create.Groups[1].Value}' already exists.");
                Open(dataFolder, create.Groups[1].Value, SqliteOpenMode.ReadWriteCreate).Dispose();
                return Done(t, 0, 0);
            }
            // SQLite knows ISNULL(a, b) as IFNULL.
            sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
            using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            using var reader = cmd.ExecuteReader();
            do
            {
                if (reader.FieldCount > 0) ResultSet(t, reader);
            } while (reader.NextResult());
            return reader.RecordsAffected >= 0 ? Done(t, DoneCount, reader.RecordsAffected) : Done(t, 0, 0);
        }
        catch (Exception ex) when (ex is SqliteException || ex is InvalidOperationException)
        {
            t = new Tokens();
            Error(t, 50000, 16, ex.Message);
            return Done(t, DoneError, 0);
        }
    }

    // COLMETADATA, a ROW a row, DONE with the count. A column whose values are all integers (or NULL)
    // goes out as int (INTN), any other as nvarchar (collation 1033), NULL as NULL.
    static void ResultSet(Tokens t, SqliteDataReader reader)
    {
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        var isInt = new bool[reader.FieldCount];
        t.Write((byte)0x81);
        t.Write((ushort)reader.FieldCount);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            isInt[i] = rows.Any(r => r[i] is long) && rows.All(r => r[i] is DBNull || r[i] is long v && v >= int.MinValue && v <= int.MaxValue);
            t.Write(0u);
            t.Write((ushort)0x0001);
            if (isInt[i]) t.Write([0x26, 4]);
            else t.Write([0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34]);
            t.BVarchar(reader.GetName(i));
        }
        foreach (var row in rows)
        {
            t.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                if (isInt[i])
                {
                    if (row[i] is long v) { t.Write((byte)4); t.Write((int)v); }
                    else t.Write((byte)0);
                }
                else if (row[i] is DBNull) t.Write((ushort)0xFFFF);
                else
                {
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                    t.Write((ushort)text.Length);
                    t.Write(text);
                }
            }
        }
        Done(t, DoneMore | DoneCount, rows.Count);
    }

    static void Error(Tokens t, int number, byte severity, string message)
    {
        var e = new Tokens();
        e.Write(number);
        e.Write((byte)1);
        e.Write(severity);
        e.Write((ushort)message.Length);
        e.Write(Encoding.Unicode.GetBytes(message));
        e.BVarchar("SqlServer");
        e.BVarchar("");
        e.Write(1);
        t.Write((byte)0xAA);
        t.Write((ushort)e.Length);
        t.Write(e.ToArray());
    }

    static Tokens Done(Tokens t, ushort status, long count)
    {
        t.Write((byte)0xFD);
        t.Write(status);
        t.Write((ushort)0);
        t.Write(count);
        return t;
    }
}

/// <summary>Little-endian token stream.</summary>
class Tokens : BinaryWriter
{
    public Tokens() : base(new MemoryStream()) { }
    public long Length => BaseStream.Length;
    public byte[] ToArray() => ((MemoryStream)BaseStream).ToArray();

    public void BVarchar(string s)
    {
        Write((byte)s.Length);
        Write(Encoding.Unicode.GetBytes(s));
    }
}
