// SQL Server stand-in for Security's tests and example, not SQL Server: it speaks just enough TDS 7.4
// (no encryption) on 127.0.0.1 for System.Data.SqlClient and runs the SQL on SQLite, with Common.sql
// loaded into a database attached as Common. Usage: SqlServer <port> <login> <password>; Enter stops it.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

byte[] collation = { 9, 4, 0xD0, 0, 0x34 };
var db = new SqliteConnection("Data Source=:memory:");
db.Open();
Command("attach ':memory:' as Common;" + File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Common.sql")), []).ExecuteNonQuery();
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
new Thread(() =>
{
    while (true)
    {
        var client = listener.AcceptTcpClient();
        new Thread(() =>
        {
            try { Serve(client.GetStream()); }
            catch (Exception e) { Console.Error.WriteLine(e.Message); }
        }) { IsBackground = true }.Start();
    }
}) { IsBackground = true }.Start();
Console.WriteLine("listening on 127.0.0.1," + args[0]);
Console.ReadLine();

void Serve(NetworkStream s)
{
    using (s)
        while (true)
        {
            var m = new MemoryStream();
            var h = new byte[8];
            do
            {
                if (s.ReadAtLeast(h, 8, false) < 8) return;
                var b = new byte[(h[2] << 8 | h[3]) - 8];
                s.ReadExactly(b);
                m.Write(b);
            } while ((h[1] & 1) == 0);
            var msg = m.ToArray();
            var w = new BinaryWriter(new MemoryStream());
            bool loggedIn = true;
            lock (db)
                try
                {
                    // PRELOGIN is answered with a bare terminator, so no options or encryption are
                    // offered, where SQL Server replies with its version and encryption setting.
                    if (h[0] == 0x12) w.Write((byte)0xFF);
                    else if (h[0] == 0x10) loggedIn = Login(msg, w);
                    else if (h[0] == 0x01) Query(Encoding.Unicode.GetString(msg[BitConverter.ToInt32(msg)..]), [], w, 0xFD);
                    else if (h[0] == 0x03) Rpc(new BinaryReader(new MemoryStream(msg)), w);
                }
                catch (SqliteException e)
                {
                    w = new BinaryWriter(new MemoryStream());
                    // The error number sent is SQLite's result code, not a SQL Server error
                    // number.
                    Error(w, e.SqliteErrorCode, 16, e.Message);
                    Done(w, 0xFD, 2, 0);
                }
            var d = ((MemoryStream)w.BaseStream).ToArray();
            for (int i = 0; i == 0 || i < d.Length; i += 4088)
            {
                int n = Math.Min(4088, d.Length - i);
                s.Write([4, (byte)(i + n == d.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0]);
                s.Write(d, i, n);
            }
            if (!loggedIn) return;
        }
}

bool Login(byte[] m, BinaryWriter w)
{
    string Field(int at, Func<byte, byte> decode) => Encoding.Unicode.GetString(
        m.Skip(BitConverter.ToUInt16(m, at)).Take(BitConverter.ToUInt16(m, at + 2) * 2).Select(decode).ToArray());
    string user = Field(40, b => b), password = Field(44, b => (byte)((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4));
    if (user != args[1] || password != args[2])
    {
        Error(w, 18456, 14, "Login failed for user '" + user + "'.");
        Done(w, 0xFD, 2, 0);
        return false;
    }
    Token(w, 0xE3, t => { t.Write(new byte[] { 7, 5 }); t.Write(collation); t.Write((byte)0); });
    Token(w, 0xAD, t => { t.Write(new byte[] { 1, 0x74, 0, 0, 4 }); Name(t, "SqlServer"); t.Write(1); });
    Done(w, 0xFD, 0, 0);
    return true;
}

void Rpc(BinaryReader r, BinaryWriter w)
{
    r.BaseStream.Position = r.ReadInt32();
    int n = r.ReadUInt16();
    string proc = n == 0xFFFF ? "sp_executesql" : Encoding.Unicode.GetString(r.ReadBytes(n * 2));
    r.ReadBytes(n == 0xFFFF ? 4 : 2);
    var ps = new List<(string, object)>();
    while (r.BaseStream.Position < r.BaseStream.Length)
    {
        string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
        r.ReadByte();
        byte type = r.ReadByte();
        if (type == 0xE7)
        {
            r.ReadBytes(7);
            int length = r.ReadUInt16();
            ps.Add((name, length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length))));
        }
        else if (type == 0x26)
        {
            r.ReadByte();
            var b = r.ReadBytes(r.ReadByte());
            ps.Add((name, b.Length == 0 ? null : BitConverter.ToInt64([.. b, .. new byte[8 - b.Length]])));
        }
        else throw new NotSupportedException("parameter type " + type);
    }
    if (proc == "sp_executesql") Query((string)ps[0].Item2, ps.Skip(2), w, 0xFE);
    else if (proc == "_sp_GetSystemLocation_Version")
    {
        var version = Command("select PermittedVersion from Common..___uSystemLocation where SystemLocationSN = @SystemLocationSN",
            ps.Take(1)).ExecuteScalar();
        w.Write((byte)0xAC);
        w.Write((ushort)1);
        Name(w, "@SystemLocationNO");
        w.Write(new byte[] { 1, 0, 0, 0, 0, 1, 0, 0x26, 8 });
        if (version is long v) { w.Write((byte)8); w.Write(v); }
        else w.Write((byte)0);
        Done(w, 0xFE, 0, 0);
    }
    else
    {
        Error(w, 2812, 16, "Could not find stored procedure '" + proc + "'.");
        Done(w, 0xFE, 2, 0);
    }
}

void Query(string sql, IEnumerable<(string, object)> ps, BinaryWriter w, byte done)
{
    using var r = Command(sql, ps).ExecuteReader();
    if (r.FieldCount > 0)
    {
        w.Write((byte)0x81);
        w.Write((ushort)r.FieldCount);
        for (int i = 0; i < r.FieldCount; i++)
        {
            // Every result column is described as nvarchar with this one collation, whatever its
            // type, and each value is sent as its text, where SQL Server sends each column's own
            // type.
            w.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F });
            w.Write(collation);
            Name(w, r.GetName(i));
        }
    }
    int rows = 0;
    for (; r.Read(); rows++)
    {
        w.Write((byte)0xD1);
        for (int i = 0; i < r.FieldCount; i++)
        {
            var b = r.IsDBNull(i) ? null : Encoding.Unicode.GetBytes(r.GetString(i));
            w.Write((ushort)(b == null ? 0xFFFF : b.Length));
            w.Write(b ?? []);
        }
    }
    Done(w, done, 0x10, r.FieldCount > 0 ? rows : r.RecordsAffected);
}

SqliteCommand Command(string sql, IEnumerable<(string, object)> ps)
{
    var c = db.CreateCommand();
    // Two dots become one so that Common..name reaches the attached SQLite database as
    // Common.name; this also changes '..' inside string literals, which SQL Server would leave as
    // they are.
    c.CommandText = sql.Replace("..", ".");
    foreach (var (name, value) in ps) c.Parameters.AddWithValue(name, value ?? DBNull.Value);
    return c;
}

void Error(BinaryWriter w, int number, byte severity, string message) => Token(w, 0xAA, t =>
{
    t.Write(number);
    t.Write(new byte[] { 1, severity });
    t.Write((ushort)message.Length);
    t.Write(Encoding.Unicode.GetBytes(message));
    Name(t, "SqlServer");
    Name(t, "");
    t.Write(0);
});

void Done(BinaryWriter w, byte token, ushort status, long rows)
{
    w.Write(token);
    w.Write(status);
    w.Write((ushort)0);
    w.Write(rows);
}

void Token(BinaryWriter w, byte token, Action<BinaryWriter> write)
{
    var t = new MemoryStream();
    write(new BinaryWriter(t));
    w.Write(token);
    w.Write((ushort)t.Length);
    w.Write(t.ToArray());
}

void Name(BinaryWriter w, string name)
{
    w.Write((byte)name.Length);
    w.Write(Encoding.Unicode.GetBytes(name));
}
