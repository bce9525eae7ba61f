// Stand-in for SQL Server in this library's runs and tests, not SQL Server itself: a small TDS 7.4 server on
// 127.0.0.1 (no TLS) that hands the T-SQL the library sends on to SQLite through Microsoft.Data.Sqlite.
// Start: dotnet run --project stubs/SqlServer -- PORT FILE.sqlite
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace Library
{
    public class TdsServer
    {
        const string Start = @"^(?:\s*--[^\n]*)*\s*"; // leading comment lines, then the statement
        const RegexOptions IC = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly TcpListener listener;
        readonly string file;

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public TdsServer(int port, string file)
        {
            this.file = file;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() => { while (true) { TcpClient c = listener.AcceptTcpClient(); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            TdsServer server = new TdsServer(int.Parse(args[0]), args[1]);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port + ", SQLite file " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (SqliteConnection db = new SqliteConnection("Data Source=" + file))
            {
                NetworkStream s = client.GetStream();
                db.Open();
                new SqliteCommand("CREATE TABLE IF NOT EXISTS sys_procs(name TEXT PRIMARY KEY, args TEXT, body TEXT, isfunc INT)", db).ExecuteNonQuery();
                int size = 4096;
                try
                {
                    for (byte[] msg; (msg = Read(s, out byte type)) != null; )
                    {
                        MemoryStream o = new MemoryStream();
                        BinaryWriter w = new BinaryWriter(o);
                        if (type == 0x12)
                            w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                        else if (type == 0x10)
                            size = Login(w, BitConverter.ToInt32(msg, 8));
                        else
                        {
                            // Every failed request comes back as error number 50000, severity 16,
                            // from server "stub", with the SQLite message as its text. SQL Server
                            // instead sends its own error number for each error.
                            try { Request(db, w, msg, type == 3); }
                            catch (Exception ex)
                            {
                                o.SetLength(0);
                                Token(w, 0xAA, t => { t.Write(50000); t.Write((byte)1); t.Write((byte)16); t.Write((ushort)ex.Message.Length); t.Write(U(ex.Message)); BVar(t, "stub"); BVar(t, ""); t.Write(1); });
                                Done(w, 0xFD, 2, 0, 0);
                            }
                        }
                        Send(s, o.ToArray(), type == 0x10 ? 4096 : size);
                    }
                }
                catch (IOException) { }
            }
        }

        static byte[] Read(Stream s, out byte type)
        {
            MemoryStream m = new MemoryStream();
            byte[] h = new byte[8];
            do
            {
                if (s.ReadAtLeast(h, 8, false) < 8) { type = 0; return null; }
                byte[] b = new byte[(h[2] << 8 | h[3]) - 8];
                if (s.ReadAtLeast(b, b.Length, false) < b.Length) { type = 0; return null; }
                m.Write(b);
                type = h[0];
            } while ((h[1] & 1) == 0);
            return m.ToArray();
        }

        static void Send(Stream s, byte[] d, int size)
        {
            byte id = 1;
            for (int i = 0, n; i < d.Length || id == 1; i += n)
            {
                n = Math.Min(size - 8, d.Length - i);
                bool last = i + n == d.Length;
                s.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 });
                s.Write(d, i, n);
            }
        }

        /// <summary>
        /// Any login is accepted without checking the user name or password, and the database is
        /// always reported as master. SQL Server rejects a bad login with error 18456.
        /// </summary>
        static int Login(BinaryWriter w, int size)
        {
            Token(w, 0xE3, t => { t.Write((byte)1); BVar(t, "master"); BVar(t, "master"); });
            Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
            Token(w, 0xE3, t => { t.Write((byte)4); BVar(t, size.ToString()); BVar(t, "4096"); });
            Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); BVar(t, "SQLite stand-in"); t.Write(new byte[] { 16, 0, 0, 0 }); });
            Done(w, 0xFD, 0, 0, 0);
            return size;
        }

        // SQL batch (rpc false) or RPC: sp_executesql (ProcID 10), sp_prepexec (13) or a stored procedure by name.
        static void Request(SqliteConnection db, BinaryWriter w, byte[] msg, bool rpc)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(msg));
            r.BaseStream.Position = r.ReadInt32();
            if (!rpc)
            {
                Exec(db, w, Encoding.Unicode.GetString(r.ReadBytes(msg.Length)), new Dictionary<string, object>(), false);
                return;
            }
            int len = r.ReadUInt16();
            string proc = len == 0xFFFF ? null : Str(r, len);
            int procId = proc == null ? r.ReadUInt16() : 0;
            r.ReadUInt16();
            List<object> values = new List<object>();
            Dictionary<string, object> ps = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (r.BaseStream.Position < msg.Length)
            {
                string name = Str(r, r.ReadByte());
                r.ReadByte();
                object v = Value(r);
                values.Add(v);
                if (name.StartsWith("@")) ps[name] = v;
            }
            string sql = procId == 10 ? (string)values[0] : procId == 13 ? (string)values[2] : null;
            if (proc != null)
            {
                SqliteCommand c = new SqliteCommand("SELECT body FROM sys_procs WHERE isfunc=0 AND name=@n", db);
                c.Parameters.AddWithValue("@n", Name(proc));
                sql = c.ExecuteScalar() as string ?? throw new Exception("Could not find stored procedure '" + proc + "'.");
            }
            Exec(db, w, sql, ps, true);
            w.Write((byte)0x79);
            w.Write(0);
            Done(w, 0xFE, 0, 0, 0);
        }

        // A parameter's value: NVARCHAR (short or PLP), INTN, BITN (as 0/1) or DATEN (as yyyy-MM-dd).
        static object Value(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == 0xE7)
            {
                int max = r.ReadUInt16();
                r.ReadBytes(5);
                if (max != 0xFFFF)
                {
                    int l = r.ReadUInt16();
                    return l == 0xFFFF ? null : Str(r, l / 2);
                }
                if (r.ReadUInt64() == ulong.MaxValue) return null;
                MemoryStream m = new MemoryStream();
                for (uint l; (l = r.ReadUInt32()) != 0; ) m.Write(r.ReadBytes((int)l));
                return Encoding.Unicode.GetString(m.ToArray());
            }
            if (type == 0x26 || type == 0x68)
            {
                r.ReadByte();
                int l = r.ReadByte();
                return l == 0 ? null : l == 8 ? r.ReadInt64() : l == 4 ? r.ReadInt32() : l == 2 ? r.ReadInt16() : (object)r.ReadByte();
            }
            if (type == 0x28)
            {
                if (r.ReadByte() == 0) return null;
                byte[] d = r.ReadBytes(3);
                return new DateTime(1, 1, 1).AddDays(d[0] | d[1] << 8 | d[2] << 16).ToString("yyyy-MM-dd");
            }
            throw new Exception("Parameter type 0x" + type.ToString("X2") + " is not supported by the stand-in.");
        }

        // Runs a batch: CREATE PROCEDURE / FUNCTION and BACKUP DATABASE are handled here, the rest goes to SQLite.
        static void Exec(SqliteConnection db, BinaryWriter w, string sql, Dictionary<string, object> ps, bool rpc)
        {
            sql = Regex.Replace(sql, @"\bEXEC(?:UTE)?\s+sp_executesql\s+(@\w+)|\bEXEC(?:UTE)?\s*\(\s*(@\w+)\s*\)",
                m => ps.TryGetValue(m.Groups[1].Value + m.Groups[2].Value, out object v) ? (string)v : m.Value, IC);
            byte done = rpc ? (byte)0xFF : (byte)0xFD;
            long affected = -1;
            SqliteCommand c = new SqliteCommand(null, db);
            Match f = Regex.Match(sql, Start + @"CREATE\s+(?:OR\s+ALTER\s+)?FUNCTION\s+(\S+?)\s*\((.*?)\)\s*RETURNS\s+\S+\s+AS\s+BEGIN\s+RETURN\s+(.*?);?\s*END\W*$", IC);
            Match p = Regex.Match(sql, Start + @"CREATE\s+(?:OR\s+ALTER\s+)?PROC(?:EDURE)?\s+(\S+)(.*?)\bAS\b(.*)$", IC);
            Match b = Regex.Match(sql, Start + @"BACKUP\s+DATABASE\s+\S+\s+TO\s+DISK\s*=\s*N?'(.*)'\W*$", IC);
            // CREATE without OR ALTER silently replaces an existing procedure or function here.
            // SQL Server fails if the name already exists. Declared procedure parameters are
            // stored but never checked against the call.
            if (f.Success || p.Success)
            {
                c.CommandText = "INSERT OR REPLACE INTO sys_procs VALUES(@n, @a, @b, @f)";
                c.Parameters.AddWithValue("@n", Name((f.Success ? f : p).Groups[1].Value));
                c.Parameters.AddWithValue("@a", f.Groups[2].Value);
                c.Parameters.AddWithValue("@b", f.Success ? Translate(f.Groups[3].Value) : p.Groups[3].Value);
                c.Parameters.AddWithValue("@f", f.Success ? 1 : 0);
                c.ExecuteNonQuery();
            }
            else if (b.Success)
            {
                // BACKUP DATABASE writes a SQLite copy of the whole file with VACUUM INTO. The
                // database name is ignored, and the result is not a SQL Server backup file.
                c.CommandText = "VACUUM INTO @p";
                c.Parameters.AddWithValue("@p", b.Groups[1].Value.Replace("''", "'").Replace('\\', '/'));
                c.ExecuteNonQuery();
            }
            else
            {
                AddFunctions(db);
                c.CommandText = Translate(sql);
                foreach (KeyValuePair<string, object> kv in ps) c.Parameters.AddWithValue(kv.Key, kv.Value ?? DBNull.Value);
                using (SqliteDataReader rd = c.ExecuteReader())
                {
                    do if (rd.FieldCount > 0) Result(w, rd, done); while (rd.NextResult());
                    affected = rd.RecordsAffected;
                }
            }
            Done(w, done, (rpc ? 1 : 0) | (affected >= 0 ? 0x10 : 0), 0, Math.Max(affected, 0));
        }

        // Makes each stored function a SQLite function on this connection, evaluating its RETURN expression.
        static void AddFunctions(SqliteConnection db)
        {
            List<string[]> functions = new List<string[]>();
            using (SqliteDataReader rd = new SqliteCommand("SELECT name, args, body FROM sys_procs WHERE isfunc=1", db).ExecuteReader())
                while (rd.Read()) functions.Add(new[] { rd.GetString(0), rd.GetString(1), rd.GetString(2) });
            foreach (string[] f in functions)
            {
                string[] args = Regex.Matches(f[1], @"@\w+").Select(m => m.Value).ToArray();
                db.CreateFunction(f[0], (object[] a) =>
                {
                    SqliteCommand c = new SqliteCommand("SELECT " + f[2], db);
                    for (int i = 0; i < args.Length; i++) c.Parameters.AddWithValue(args[i], a[i] ?? DBNull.Value);
                    return c.ExecuteScalar();
                });
            }
        }

        // One result set: integers as INTN 8, reals as FLTN 8, all else NVARCHAR(MAX).
        static void Result(BinaryWriter w, SqliteDataReader rd, byte done)
        {
            List<object[]> rows = new List<object[]>();
            while (rd.Read()) { object[] v = new object[rd.FieldCount]; rd.GetValues(v); rows.Add(v); }
            byte[] kinds = new byte[rd.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)kinds.Length);
            for (int i = 0; i < kinds.Length; i++)
            {
                object[] vs = rows.Select(v => v[i]).Where(v => v != DBNull.Value).ToArray();
                string decl = vs.Length > 0 ? "" : rd.GetDataTypeName(i).ToUpperInvariant();
                // Each column is sent as an 8-byte integer, an 8-byte float or nvarchar(max). Bit
                // columns therefore reach the client as long and date columns as string, where SQL
                // Server would give bool and DateTime.
                kinds[i] = vs.Length > 0 ? (vs.All(v => v is long) ? (byte)0x26 : vs.All(v => v is long || v is double) ? (byte)0x6D : (byte)0xE7)
                    : decl.Contains("INT") ? (byte)0x26 : Regex.IsMatch(decl, "REAL|FLOA|DOUB") ? (byte)0x6D : (byte)0xE7;
                w.Write(0);
                w.Write((ushort)1);
                w.Write(kinds[i]);
                if (kinds[i] == 0xE7) { w.Write((ushort)0xFFFF); w.Write(Collation); }
                else w.Write((byte)8);
                BVar(w, rd.GetName(i));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < kinds.Length; i++)
                {
                    object v = row[i];
                    if (kinds[i] != 0xE7)
                    {
                        w.Write((byte)(v == DBNull.Value ? 0 : 8));
                        if (v == DBNull.Value) continue;
                        if (kinds[i] == 0x26) w.Write((long)v); else w.Write(Convert.ToDouble(v));
                    }
                    else if (v == DBNull.Value) w.Write(ulong.MaxValue);
                    else
                    {
                        byte[] t = U(Convert.ToString(v, CultureInfo.InvariantCulture));
                        w.Write((ulong)t.Length);
                        if (t.Length > 0) { w.Write(t.Length); w.Write(t); }
                        w.Write(0);
                    }
                }
            }
            Done(w, done, 0x11, 0xC1, rows.Count);
        }

        // T-SQL to SQLite: TOP n to LIMIT n at the end of its select, N'..' to '..', no dbo. prefix.
        static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"(\[dbo\]|\bdbo)\.", "", IC);
            sql = Regex.Replace(sql, @"\bN'", "'");
            for (Match m; (m = Regex.Match(sql, @"\bSELECT\s+TOP\s+(\d+)\s", IC)).Success; )
            {
                int i = m.Index + m.Length, depth = 0;
                for (bool quoted = false; i < sql.Length; i++)
                {
                    if (sql[i] == '\'') quoted = !quoted;
                    else if (quoted) continue;
                    else if (sql[i] == '(') depth++;
                    else if (sql[i] == ')' && --depth < 0 || sql[i] == ';' && depth == 0) break;
                }
                sql = sql.Substring(0, m.Index) + "SELECT " + sql.Substring(m.Index + m.Length, i - m.Index - m.Length) + " LIMIT " + m.Groups[1].Value + " " + sql.Substring(i);
            }
            return sql;
        }

        static string Name(string name) => Regex.Replace(name, @"^\[?dbo\]?\.|[\[\]]", "", IC).ToLowerInvariant();

        static string Str(BinaryReader r, int chars) => Encoding.Unicode.GetString(r.ReadBytes(chars * 2));

        static byte[] U(string s) => Encoding.Unicode.GetBytes(s);

        static void BVar(BinaryWriter w, string s) { w.Write((byte)s.Length); w.Write(U(s)); }

        static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            MemoryStream m = new MemoryStream();
            body(new BinaryWriter(m));
            w.Write(token);
            w.Write((ushort)m.Length);
            w.Write(m.ToArray());
        }

        static void Done(BinaryWriter w, byte token, int status, int cmd, long count)
        {
            w.Write(token);
            w.Write((ushort)status);
            w.Write((ushort)cmd);
            w.Write(count);
        }
    }
}
