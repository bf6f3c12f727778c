// Stand-in for Microsoft SQL Server (which can't be had here): a small TDS 7.4 server on
// 127.0.0.1 for System.Data.SqlClient and Entity Framework 6. It answers pre-login (no
// encryption), login, SQL batches, RPC sp_executesql with typed parameters and transaction
// requests, and keeps the data in one SQLite file (see Engine and Translator).
// Usage: SqlServer --port 14330 --db obviLor.db --schema Schema.sql
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port = 14330;
            string db = "obviLor.db", schema = null;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port": port = int.Parse(value, CultureInfo.InvariantCulture); i++; break;
                    case "--db": db = value; i++; break;
                    case "--schema": schema = value; i++; break;
                    default:
                        Console.Error.WriteLine("usage: SqlServer [--port 14330] [--db file.db] [--schema Schema.sql]");
                        return 2;
                }
            }
            db = Path.GetFullPath(db);
            if (!File.Exists(db))
            {
                if (schema == null)
                {
                    Console.Error.WriteLine("The database " + db + " does not exist and no --schema was given.");
                    return 2;
                }
                try
                {
                    using (var conn = Engine.Open(db))
                    using (var tx = conn.BeginTransaction())
                    {
                        var noArgs = new Dictionary<string, object>();
                        Engine.Run(conn, tx, File.ReadAllText(schema), noArgs, r => { });
                        tx.Commit();
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Applying " + schema + " failed: " + e.Message);
                    foreach (var f in new[] { db, db + "-wal", db + "-shm" }) File.Delete(f);
                    return 1;
                }
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port + ", database " + db);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new Session(client, db).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>One client connection: its TDS messages in, its tokens out, its own SQLite connection and transaction.</summary>
    sealed class Session
    {
        readonly TcpClient client;
        readonly string dbFile;
        Stream net;
        SqliteConnection db;
        SqliteTransaction tx;
        long txId;
        static long txCounter;
        int packetSize = 4096;
        readonly MemoryStream output = new MemoryStream();

        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public Session(TcpClient client, string dbFile)
        {
            this.client = client;
            this.dbFile = dbFile;
        }

        public void Run()
        {
            try
            {
                using (client)
                {
                    client.NoDelay = true;
                    net = client.GetStream();
                    while (ReadMessage(out byte type, out byte status, out byte[] msg))
                    {
                        // On a reset-connection request, this stub only rolls back an open
                        // transaction. SQL Server's reset also clears other session state, such as
                        // temporary tables and SET options.
                        if ((status & 0x08) != 0 && tx != null)
                            EndTransaction(commit: false);
                        switch (type)
                        {
                            case 0x12: PreLogin(); break;
                            case 0x10: Login(msg); break;
                            case 0x01: Execute(Encoding.Unicode.GetString(msg, Headers(msg), msg.Length - Headers(msg)), new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), false); break;
                            case 0x03: Rpc(msg); break;
                            case 0x0E: TransactionRequest(msg); break;
                            case 0x06: Done(0xFD, 0x20, 0, 0); Flush(); break;
                            default:
                                Error(new SqlError(4002, "The incoming tabular data stream (TDS) protocol stream is incorrect: message type " + type + "."));
                                Done(0xFD, 0x02, 0, 0);
                                Flush();
                                break;
                        }
                    }
                }
            }
            catch (IOException) { }
            catch (Exception e)
            {
                Console.Error.WriteLine("SQL Server stand-in: connection ended: " + e.Message);
            }
            finally
            {
                tx?.Dispose();
                db?.Dispose();
            }
        }

        // ---- packets ----

        bool ReadMessage(out byte type, out byte status, out byte[] message)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            type = status = 0;
            message = null;
            while (true)
            {
                if (!ReadFully(header, 8)) return false;
                if (body.Length == 0)
                {
                    type = header[0];
                    status = header[1];
                }
                int len = (header[2] << 8) | header[3];
                var payload = new byte[Math.Max(0, len - 8)];
                if (!ReadFully(payload, payload.Length)) return false;
                body.Write(payload, 0, payload.Length);
                if ((header[1] & 0x01) != 0) break;
            }
            message = body.ToArray();
            return true;
        }

        bool ReadFully(byte[] buf, int count)
        {
            for (int got = 0; got < count;)
            {
                int n = net.Read(buf, got, count - got);
                if (n <= 0) return false;
                got += n;
            }
            return true;
        }

        void Flush()
        {
            var data = output.ToArray();
            output.SetLength(0);
            int max = packetSize - 8, id = 1;
            for (int off = 0; off < data.Length || off == 0; off += max)
            {
                int len = Math.Min(max, data.Length - off);
                bool last = off + len >= data.Length;
                var packet = new byte[len + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((len + 8) >> 8);
                packet[3] = (byte)(len + 8);
                // Every connection reports the same SPID in its packet headers, whereas SQL Server
                // gives each session its own.
                packet[5] = 0x33;
                packet[6] = (byte)id++;
                Buffer.BlockCopy(data, off, packet, 8, len);
                net.Write(packet, 0, packet.Length);
                if (last) break;
            }
            net.Flush();
        }

        static int Headers(byte[] m) => m.Length >= 4 ? BitConverter.ToInt32(m, 0) : 0;

        // ---- writing tokens ----

        void U8(int v) => output.WriteByte((byte)v);
        void U16(int v) { U8(v); U8(v >> 8); }
        void I32(int v) => output.Write(BitConverter.GetBytes(v), 0, 4);
        void I64(long v) => output.Write(BitConverter.GetBytes(v), 0, 8);
        void Bytes(byte[] b) => output.Write(b, 0, b.Length);
        void BVarChar(string s) { s ??= ""; if (s.Length > 255) s = s.Substring(0, 255); U8(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        void UsVarChar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

        void Done(byte token, int status, int cmd, long count)
        {
            U8(token);
            U16(status);
            U16(cmd);
            I64(count);
        }

        void Error(SqlError e)
        {
            var text = e.Message.Length > 4000 ? e.Message.Substring(0, 4000) : e.Message;
            const string server = "obviLor-sqlserver";
            U8(0xAA);
            U16(4 + 1 + 1 + 2 + text.Length * 2 + 1 + server.Length * 2 + 1 + 4);
            I32(e.Number);
            U8(1);
            U8(16);
            UsVarChar(text);
            BVarChar(server);
            BVarChar("");
            I32(1);
        }

        void EnvChange(int type, byte[] newValue, byte[] oldValue)
        {
            U8(0xE3);
            U16(1 + newValue.Length + oldValue.Length);
            U8(type);
            Bytes(newValue);
            Bytes(oldValue);
        }

        static byte[] BVar(string s) { var b = Encoding.Unicode.GetBytes(s); var r = new byte[b.Length + 1]; r[0] = (byte)s.Length; b.CopyTo(r, 1); return r; }
        static byte[] BBytes(byte[] b) { var r = new byte[b.Length + 1]; r[0] = (byte)b.Length; b.CopyTo(r, 1); return r; }

        // ---- login ----

        void PreLogin()
        {
            // VERSION, ENCRYPTION (2 = not supported), INSTOPT, THREADID, MARS (off)
            var options = new (int token, byte[] data)[]
            {
                (0x00, new byte[] { 13, 0, 0x0F, 0xA1, 0, 0 }),
                (0x01, new byte[] { 0x02 }),
                (0x02, new byte[] { 0x00 }),
                (0x03, new byte[0]),
                (0x04, new byte[] { 0x00 })
            };
            int offset = options.Length * 5 + 1;
            foreach (var (token, data) in options)
            {
                U8(token);
                U8(offset >> 8); U8(offset);
                U8(data.Length >> 8); U8(data.Length);
                offset += data.Length;
            }
            U8(0xFF);
            foreach (var (_, data) in options) Bytes(data);
            Flush();
        }

        /// <summary>
        /// Every login is accepted here. The user name and password are never read or checked, and
        /// any requested database name is served from the one SQLite file. SQL Server, by contrast,
        /// authenticates the login and fails with error 4060 when the named database does not
        /// exist.
        /// </summary>
        void Login(byte[] m)
        {
            int requested = BitConverter.ToInt32(m, 8);
            int dbOffset = BitConverter.ToUInt16(m, 68), dbLength = BitConverter.ToUInt16(m, 70);
            string database = dbLength > 0 ? Encoding.Unicode.GetString(m, dbOffset, dbLength * 2) : "master";
            try
            {
                db = Engine.Open(dbFile);
            }
            catch (Exception e)
            {
                Error(new SqlError(4060, "Cannot open database \"" + database + "\" requested by the login. " + e.Message));
                Done(0xFD, 0x02, 0, 0);
                Flush();
                return;
            }
            int size = requested >= 512 && requested <= 32767 ? requested : 4096;
            EnvChange(1, BVar(database), BVar("master"));
            EnvChange(7, BBytes(Collation), new byte[] { 0 });
            EnvChange(2, BVar("us_english"), new byte[] { 0 });

            // The server name and the version in this login acknowledgment are fixed values, sent
            // whatever the client asked for.
            var name = "Microsoft SQL Server";
            U8(0xAD);
            U16(1 + 4 + 1 + name.Length * 2 + 4);
            U8(1);
            Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarChar(name);
            Bytes(new byte[] { 13, 0, 0x0F, 0xA1 });

            EnvChange(4, BVar(size.ToString(CultureInfo.InvariantCulture)), BVar("4096"));
            Done(0xFD, 0, 0, 0);
            Flush();
            packetSize = size;
        }

        // ---- requests ----

        /// <summary>Runs a batch and answers with its result sets, row counts and first error.</summary>
        void Execute(string sql, Dictionary<string, object> args, bool rpc)
        {
            var results = new List<StatementResult>();
            SqlError error = null;
            try
            {
                if (db == null) throw new SqlError(18456, "Login failed: no login on this connection.");
                Engine.Run(db, tx, sql, args, results.Add);
            }
            catch (SqlError e)
            {
                error = e;
            }
            catch (Exception e)
            {
                error = new SqlError(50000, e.Message);
            }
            if (error != null)
                Console.Error.WriteLine("SQL Server stand-in: error " + error.Number + ": " + error.Message);

            byte done = rpc ? (byte)0xFF : (byte)0xFD;
            for (int i = 0; i < results.Count; i++)
            {
                var r = results[i];
                if (r.Columns != null) ResultSet(r);
                bool last = !rpc && error == null && i == results.Count - 1;
                Done(done, (last ? 0 : 0x01) | (r.HasCount ? 0x10 : 0), r.Cmd, r.Count);
            }
            if (error != null)
            {
                Error(error);
                if (!rpc) Done(0xFD, 0x02, 0, 0);
            }
            if (rpc)
            {
                U8(0x79);
                I32(error == null ? 0 : -6);
                Done(0xFE, error == null ? 0 : 0x02, 0, 0);
            }
            else if (results.Count == 0 && error == null)
                Done(0xFD, 0, 0, 0);
            Flush();
        }

        void Rpc(byte[] m)
        {
            int p = Headers(m);
            int nameLength = BitConverter.ToUInt16(m, p);
            p += 2;
            string proc;
            if (nameLength == 0xFFFF)
            {
                int id = BitConverter.ToUInt16(m, p);
                proc = id == 10 ? "sp_executesql" : "procedure id " + id;
                p += 2;
            }
            else
            {
                proc = Encoding.Unicode.GetString(m, p, nameLength * 2);
                p += nameLength * 2;
            }
            p += 2;
            var values = new List<(string name, byte status, object value)>();
            try
            {
                while (p < m.Length)
                {
                    int nl = m[p++];
                    string name = Encoding.Unicode.GetString(m, p, nl * 2);
                    p += nl * 2;
                    byte status = m[p++];
                    values.Add((name, status, ReadValue(m, ref p)));
                }
            }
            catch (SqlError e)
            {
                Error(e);
                Done(0xFE, 0x02, 0, 0);
                Flush();
                return;
            }
            // Only sp_executesql runs here, called by name or by procedure id 10. Every other
            // procedure, including system procedures SQL Server would run, gives error 2812.
            if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0 || !(values[0].value is string))
            {
                Error(new SqlError(2812, "Could not find stored procedure '" + proc + "'."));
                Done(0xFE, 0x02, 0, 0);
                Flush();
                return;
            }
            var args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (values.Count > 1 && values[1].value is string declarations)
            {
                foreach (var d in SplitDeclarations(declarations))
                    args[d] = Engine.NotSupplied;
            }
            for (int i = 2; i < values.Count; i++)
            {
                // Output parameters are read only as inputs and are never sent back in a
                // RETURNVALUE token, unlike SQL Server. A parameter whose status has bit 0x02 set
                // is dropped, so if it was declared it stays NotSupplied and the batch fails with
                // error 8178.
                if ((values[i].status & 0x02) == 0)
                    args[values[i].name.StartsWith("@") ? values[i].name : "@" + values[i].name] = values[i].value;
            }
            Execute((string)values[0].value, args, true);
        }

        /// <summary>The parameter names of an sp_executesql declaration list such as "@Id int,@Name nvarchar(4000)".</summary>
        static IEnumerable<string> SplitDeclarations(string declarations)
        {
            int depth = 0;
            bool start = true;
            var name = new StringBuilder();
            foreach (char c in declarations + ",")
            {
                if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (c == ',' && depth == 0)
                {
                    if (name.Length > 0) yield return name.ToString();
                    name.Clear();
                    start = true;
                    continue;
                }
                if (start && (c == '@' || char.IsLetterOrDigit(c) || c == '_' || (c == ' ' && name.Length == 0)))
                {
                    if (c != ' ') name.Append(c);
                }
                else start = false;
            }
        }

        /// <summary>
        /// Reads one RPC parameter: its TYPE_INFO and its value, as a CLR value or null. SqlClient sends
        /// the app's Int, Bit, DateTime and NVarChar parameters (and Entity Framework's strings and bools)
        /// as INTN, BITN, DATETIMN and NVARCHAR, the last as PLP when it is nvarchar(max).
        /// </summary>
        static object ReadValue(byte[] m, ref int p)
        {
            // Only INTN, BITN, DATETIMN and NVARCHAR parameters are read, and any other type ends
            // the call with error 8009, where SQL Server accepts every TDS type. The collation
            // sent with an NVARCHAR parameter is skipped and not used.
            byte type = m[p++];
            int len;
            switch (type)
            {
                case 0x26: case 0x68: case 0x6F: // INTN BITN DATETIMN
                    p++;
                    len = m[p++];
                    if (len == 0) return null;
                    p += len;
                    if (type == 0x26) return BitConverter.ToInt32(m, p - len);
                    if (type == 0x68) return m[p - len] != 0;
                    return DateTimeFrom(m, p - len);
                case 0xE7: // NVARCHAR
                {
                    int max = BitConverter.ToUInt16(m, p);
                    p += 2 + 5;
                    byte[] data;
                    if (max == 0xFFFF) data = ReadPlp(m, ref p);
                    else
                    {
                        len = BitConverter.ToUInt16(m, p);
                        p += 2;
                        if (len == 0xFFFF) return null;
                        data = new byte[len];
                        Buffer.BlockCopy(m, p, data, 0, len);
                        p += len;
                    }
                    return data == null ? null : Encoding.Unicode.GetString(data);
                }
                default:
                    throw new SqlError(8009, "The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter type 0x" + type.ToString("X2") + " is not supported here.");
            }
        }

        static byte[] ReadPlp(byte[] m, ref int p)
        {
            ulong total = BitConverter.ToUInt64(m, p);
            p += 8;
            if (total == ulong.MaxValue) return null;
            var data = new MemoryStream();
            while (true)
            {
                int chunk = BitConverter.ToInt32(m, p);
                p += 4;
                if (chunk == 0) break;
                data.Write(m, p, chunk);
                p += chunk;
            }
            return data.ToArray();
        }

        static DateTime DateTimeFrom(byte[] m, int p) =>
            new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(m, p)).AddTicks((long)Math.Round(BitConverter.ToUInt32(m, p + 4) * (TimeSpan.TicksPerSecond / 300.0)));

        void TransactionRequest(byte[] m)
        {
            int p = Headers(m);
            int request = BitConverter.ToUInt16(m, p);
            try
            {
                if (db == null) throw new SqlError(18456, "Login failed: no login on this connection.");
                // Only begin, commit and rollback are handled. Savepoint, promotion and
                // distributed-transaction requests give error 8522, unlike SQL Server, and any
                // transaction name sent with commit or rollback is ignored.
                switch (request)
                {
                    case 5: // begin
                        if (tx != null) throw new SqlError(3902, "A transaction is already active on this connection.");
                        // A non-deferred SQLite transaction takes the write lock on the whole
                        // database file until it ends, so no other connection can write meanwhile.
                        // SQL Server instead locks rows and pages.
                        tx = db.BeginTransaction(deferred: false);
                        txId = Interlocked.Increment(ref txCounter);
                        EnvChange(8, BBytes(BitConverter.GetBytes(txId)), new byte[] { 0 });
                        break;
                    case 7: // commit
                    case 8: // rollback
                        if (tx == null) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                        EndTransaction(request == 7);
                        EnvChange(request == 7 ? 9 : 10, new byte[] { 0 }, BBytes(BitConverter.GetBytes(txId)));
                        break;
                    default:
                        throw new SqlError(8522, "Transaction manager request " + request + " is not supported here.");
                }
                Done(0xFD, 0, 0, 0);
            }
            catch (Exception e)
            {
                Error(e as SqlError ?? new SqlError(50000, e.Message));
                Done(0xFD, 0x02, 0, 0);
            }
            Flush();
        }

        void EndTransaction(bool commit)
        {
            try
            {
                if (commit) tx.Commit();
                else tx.Rollback();
            }
            finally
            {
                tx.Dispose();
                tx = null;
            }
        }

        // ---- result sets ----

        void ResultSet(StatementResult r)
        {
            U8(0x81);
            U16(r.Columns.Length);
            foreach (var c in r.Columns)
            {
                I32(0);
                // Every column is described as nullable, with user type 0, whereas SQL Server
                // reports each column's real nullability and whether it is an identity column.
                U16(0x0001 | 0x0008);
                switch (c.Type)
                {
                    case SqlType.Int: U8(0x26); U8(4); break;
                    case SqlType.BigInt: U8(0x26); U8(8); break;
                    case SqlType.Bit: U8(0x68); U8(1); break;
                    case SqlType.DateTime: U8(0x6F); U8(8); break;
                    default: U8(0xE7); U16(c.Max ? 0xFFFF : 8000); Bytes(Collation); break;
                }
                BVarChar(c.Name);
            }
            foreach (var row in r.Rows)
            {
                U8(0xD1);
                for (int i = 0; i < row.Length; i++) Value(r.Columns[i], row[i]);
            }
        }

        void Value(ResultColumn c, object v)
        {
            switch (c.Type)
            {
                case SqlType.Int: if (v == null) U8(0); else { U8(4); I32((int)v); } break;
                case SqlType.BigInt: if (v == null) U8(0); else { U8(8); I64((long)v); } break;
                case SqlType.Bit: if (v == null) U8(0); else { U8(1); U8((bool)v ? 1 : 0); } break;
                case SqlType.DateTime:
                    if (v == null) U8(0);
                    else
                    {
                        var d = (DateTime)v;
                        int days = (d.Date - new DateTime(1900, 1, 1)).Days;
                        long ticks = (long)Math.Round(d.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0));
                        if (ticks >= 300L * 86400) { days++; ticks = 0; }
                        U8(8);
                        I32(days);
                        I32((int)(uint)ticks);
                    }
                    break;
                default:
                    var data = v == null ? null : Encoding.Unicode.GetBytes((string)v);
                    if (!c.Max)
                    {
                        if (data == null) U16(0xFFFF);
                        else { U16(data.Length); Bytes(data); }
                    }
                    else if (data == null) I64(-1);
                    else
                    {
                        I64(data.Length);
                        if (data.Length > 0) { I32(data.Length); Bytes(data); }
                        I32(0);
                    }
                    break;
            }
        }
    }
}
