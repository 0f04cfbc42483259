// A stand-in for SQL Server on this machine (there is none here): one client session. It speaks just enough
// TDS for System.Data.SqlClient as Dorvitec.DB uses it (see shared/tds-notes.md) and hands every statement
// to SQLite through its own SqliteConnection. No TLS, authentication, stored procedures or T-SQL rewriting.
using System.Globalization;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn
{
    /// <summary>
    /// Serves one TDS client until an exception escapes the loop. Each pass reads a whole message
    /// into m, with p set past its ALL_HEADERS block. The handler for the message type writes reply
    /// tokens through w into buffer, and Send then cuts that buffer into packets of at most 4096
    /// bytes. Batches and sp_executesql calls run on db inside the current SQLite transaction, if
    /// there is one. Result types each column from its declared type, or else from its values,
    /// before it writes COLMETADATA and the rows. Rpc, Value and Bytes share the m/p cursor, so
    /// they must read the message strictly in order.
    /// </summary>
    internal sealed class TdsSession
    {
        private enum Kind { Int, BigInt, Bit, Float, DateTime, Guid, Decimal, Text, LongText, Binary }

        // SQL_Latin1_General_CP1_CI_AS: the collation sent at login and with every string column
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Encoding Ansi;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private readonly TcpClient client;
        private readonly NetworkStream net;
        private readonly SqliteConnection db;
        private readonly MemoryStream buffer = new MemoryStream();
        private readonly BinaryWriter w;
        private SqliteTransaction tx;
        private long txId;
        private byte[] m;
        private int p;

        static TdsSession()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Ansi = Encoding.GetEncoding(1252);
        }

        public TdsSession(TcpClient client, string file)
        {
            this.client = client;
            net = client.GetStream();
            db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file }.ToString());
            w = new BinaryWriter(buffer, Encoding.Unicode);
        }

        public void Run()
        {
            try
            {
                db.Open();
                new SqliteCommand("PRAGMA journal_mode=WAL", db).ExecuteNonQuery();
                // getdate here returns text in local time to the millisecond, where SQL Server's
                // GETDATE returns a datetime value.
                db.CreateFunction("getdate", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv));
                while (true)
                {
                    byte type = ReadMessage(out byte status);
                    if ((status & 0x08) != 0 && tx != null)   // a pooled connection's reset
                    {
                        tx.Rollback();
                        tx = null;
                    }
                    // Any other message type, an attention among them, is read and gets no reply
                    // at all, where SQL Server answers an attention with a DONE token that has its
                    // attention bit set.
                    if (type == 0x12)
                        w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 0x10, 0, 3, 0xE8, 0, 0, 2 });   // VERSION, ENCRYPTION not supported
                    else if (type == 0x10)
                        Login();
                    else if (type == 0x01 || type == 0x03 || type == 0x0E)
                        Request(type);
                    else
                        continue;
                    Send();
                }
            }
            catch (Exception) { }   // the client went away, or the server stopped
            finally
            {
                tx?.Dispose();
                db.Dispose();
                client.Close();
            }
        }

        private byte ReadMessage(out byte status)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            byte type = 0;
            status = 0;
            do
            {
                net.ReadExactly(header);
                if (type == 0)
                {
                    type = header[0];
                    status = header[1];
                }
                var packet = new byte[(header[2] << 8 | header[3]) - 8];
                net.ReadExactly(packet);
                body.Write(packet);
            } while ((header[1] & 1) == 0);
            m = body.ToArray();
            p = m.Length >= 4 ? BitConverter.ToInt32(m) : 0;   // skips ALL_HEADERS
            return type;
        }

        private void Send()
        {
            var data = buffer.ToArray();
            buffer.SetLength(0);
            for (int off = 0; ; off += 4088)
            {
                int n = Math.Min(4088, data.Length - off);
                bool last = off + n >= data.Length;
                net.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0 });
                net.Write(data, off, n);
                if (last) break;
            }
        }

        private void Login()
        {
            const string name = "SqlServerStandIn";
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + 2 * name.Length));
            w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            BVarChar(name);
            w.Write(new byte[] { 0x10, 0, 0x03, 0xE8 });
            w.Write(new byte[] { 0xE3, 8, 0, 7, 5 });   // ENVCHANGE: the collation
            w.Write(Collation);
            w.Write((byte)0);
            Done(0xFD, 0, 0, 0);
        }

        private void Request(byte type)
        {
            try
            {
                if (type == 0x01)
                    Execute(Encoding.Unicode.GetString(m, p, m.Length - p), new List<(string, object)>(), false);
                else if (type == 0x03)
                    Rpc();
                else
                    Transaction(BitConverter.ToUInt16(m, p));
            }
            catch (Exception e)
            {
                // Every failure goes back as error 50000, state 1, class 16 with SQLite's message,
                // where SQL Server sends its own error number, state and severity.
                Error(50000, e.Message);
                Done(type == 0x03 ? (byte)0xFE : (byte)0xFD, 2, 0, 0);
            }
        }

        private void Transaction(ushort request)
        {
            if (request == 5)
            {
                // A begin while a transaction is still open fails here, because
                // Microsoft.Data.Sqlite does not nest transactions, and the client gets error
                // 50000; SQL Server nests them and counts the level.
                tx = db.BeginTransaction();
                txId++;
                w.Write(new byte[] { 0xE3, 11, 0, 8, 8 });   // ENVCHANGE 8: the new descriptor
                w.Write(txId);
                w.Write((byte)0);
            }
            else if (request == 7 || request == 8)
            {
                if (request == 7) tx?.Commit();
                else tx?.Rollback();
                tx = null;
                w.Write(new byte[] { 0xE3, 11, 0, (byte)(request + 2), 0, 8 });   // ENVCHANGE 9 (commit) or 10 (rollback): the old descriptor
                w.Write(txId);
            }
            Done(0xFD, 0, 0, 0);
        }

        // sp_executesql: @stmt, @params, then the user's parameters, each with its own TYPE_INFO
        private void Rpc()
        {
            p += BitConverter.ToUInt16(m, p) == 0xFFFF ? 4 : 2 + 2 * BitConverter.ToUInt16(m, p);
            p += 2;
            var ps = new List<(string Name, object Value)>();
            while (p < m.Length)
            {
                string name = Encoding.Unicode.GetString(m, p + 1, 2 * m[p]);
                p += 1 + 2 * m[p];
                byte status = m[p++];
                object value = Value();
                if ((status & 0x02) != 0)
                {
                    Error(8178, $"The parameterized query '({ps[1].Value}){ps[0].Value}' expects the parameter '{name}', which was not supplied.");
                    Done(0xFE, 2, 0, 0);
                    return;
                }
                ps.Add((name, value));
            }
            Execute((string)ps[0].Value, ps.GetRange(2, ps.Count - 2), true);
        }

        private object Value()
        {
            byte t = m[p++];
            if (t == 0x26 || t == 0x68 || t == 0x6D || t == 0x6F || t == 0x24)   // INTN, BITN, FLTN, DATETIMN, GUID
            {
                int n = m[++p];
                var b = Bytes(++p, n);
                if (n == 0) return DBNull.Value;
                switch (t)
                {
                    case 0x26: return n == 8 ? BitConverter.ToInt64(b) : n == 4 ? BitConverter.ToInt32(b) : n == 2 ? BitConverter.ToInt16(b) : b[0];
                    case 0x68: return b[0] != 0;
                    case 0x6D: return n == 8 ? BitConverter.ToDouble(b) : BitConverter.ToSingle(b);
                    case 0x6F: return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddTicks(BitConverter.ToUInt32(b, 4) * 100000L / 3).ToString("yyyy-MM-dd HH:mm:ss.fff", Inv);
                    default: return new Guid(b).ToString().ToUpperInvariant();
                }
            }
            if (t == 0x6C || t == 0x6A)   // NUMERICN, DECIMALN: sign and mantissa at the scale given
            {
                byte scale = m[p + 2];
                int n = m[p + 3];
                var b = Bytes(p + 4, n);
                if (n == 0) return DBNull.Value;
                return new decimal(BitConverter.ToInt32(b, 1), BitConverter.ToInt32(b, 5), BitConverter.ToInt32(b, 9), b[0] == 0, scale);
            }
            if (t == 0xE7 || t == 0xA7 || t == 0xA5)   // NVARCHAR, VARCHAR, VARBINARY, PLP when the max length is 0xFFFF
            {
                bool plp = BitConverter.ToUInt16(m, p) == 0xFFFF;
                p += t == 0xA5 ? 2 : 7;
                if (!plp)
                {
                    int n = BitConverter.ToUInt16(m, p);
                    var b = Bytes(p + 2, n == 0xFFFF ? 0 : n);
                    return n == 0xFFFF ? DBNull.Value : Decode(t, b);
                }
                if (BitConverter.ToUInt64(m, p) == ulong.MaxValue)
                {
                    p += 8;
                    return DBNull.Value;
                }
                var data = new MemoryStream();
                for (p += 8; BitConverter.ToUInt32(m, p) != 0; )
                    data.Write(Bytes(p + 4, BitConverter.ToInt32(m, p)));
                p += 4;
                return Decode(t, data.ToArray());
            }
            if (t == 0x63 || t == 0x23 || t == 0x22)   // NTEXT, TEXT, IMAGE
            {
                p += t == 0x22 ? 4 : 9;
                uint n = BitConverter.ToUInt32(m, p);
                var b = Bytes(p + 4, n == uint.MaxValue ? 0 : (int)n);
                return n == uint.MaxValue ? DBNull.Value : Decode(t, b);
            }
            throw new NotSupportedException($"The SQL Server stand-in does not take parameters of TDS type 0x{t:X2}.");
        }

        // the n bytes at offset, leaving p after them
        private byte[] Bytes(int offset, int n)
        {
            p = offset + n;
            return m.AsSpan(offset, n).ToArray();
        }

        private static object Decode(byte t, byte[] b)
        {
            return t == 0xE7 || t == 0x63 ? Encoding.Unicode.GetString(b) : t == 0xA7 || t == 0x23 ? Ansi.GetString(b) : b;
        }

        // a batch is split where SQLite says a statement is complete; each statement gets its own DONE
        private void Execute(string sql, List<(string Name, object Value)> ps, bool rpc)
        {
            var statements = new List<string>();
            int start = 0;
            for (int i = 0; i <= sql.Length; i++)
            {
                if (i < sql.Length && (sql[i] != ';' || raw.sqlite3_complete(sql.Substring(start, i + 1 - start)) == 0))
                    continue;
                string statement = sql.Substring(start, i - start);
                if (statement.Trim().Length > 0)
                    statements.Add(statement);
                start = i + 1;
            }
            byte done = rpc ? (byte)0xFF : (byte)0xFD;
            for (int i = 0; i < statements.Count; i++)
            {
                ushort more = (ushort)(rpc || i < statements.Count - 1 ? 1 : 0);
                using var command = new SqliteCommand(statements[i], db, tx);
                foreach (var (name, value) in ps)
                    command.Parameters.AddWithValue(name, value);
                using var reader = command.ExecuteReader();
                if (reader.FieldCount > 0)
                {
                    Done(done, (ushort)(0x10 | more), 0xC1, Result(reader));
                    continue;
                }
                string verb = statements[i].TrimStart().Split(' ', '\t', '\r', '\n')[0].ToUpperInvariant();
                // Only statements whose first word is INSERT, DELETE or UPDATE report a row count,
                // so one that opens with WITH or a comment reports none, where SQL Server still
                // sends the count.
                ushort cmd = verb == "INSERT" ? (ushort)0xC3 : verb == "DELETE" ? (ushort)0xC4 : verb == "UPDATE" ? (ushort)0xC5 : (ushort)0;
                Done(done, (ushort)((cmd == 0 ? 0 : 0x10) | more), cmd, cmd == 0 ? 0 : reader.RecordsAffected);
            }
            if (rpc || statements.Count == 0)
                Done(rpc ? (byte)0xFE : (byte)0xFD, 0, 0, 0);
        }

        // rows are buffered, since the column types must be known before COLMETADATA
        private long Result(SqliteDataReader reader)
        {
            int count = reader.FieldCount;
            var declared = Enumerable.Range(0, count).Select(reader.GetDataTypeName).ToArray();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[count];
                reader.GetValues(row);
                rows.Add(row);
            }
            var kinds = new Kind[count];
            var scales = new byte[count];
            for (int c = 0; c < count; c++)
            {
                var values = rows.Select(r => r[c]).ToArray();
                // Microsoft.Data.Sqlite names an undeclared column that has no row or a NULL "BLOB": type it by its values
                object first = values.FirstOrDefault(v => !(v is DBNull));
                kinds[c] = declared[c] != "BLOB" ? KindOf(declared[c]) : first is double ? Kind.Float : first is string ? Kind.Text
                    : first is byte[] ? Kind.Binary : Kind.Int;
                while (true)
                {
                    try
                    {
                        for (int r = 0; r < rows.Count; r++)
                            rows[r][c] = Convert(values[r], kinds[c]);
                        break;
                    }
                    catch (OverflowException) when (kinds[c] == Kind.Int) { kinds[c] = Kind.BigInt; }
                    catch (Exception) { kinds[c] = Kind.Text; }   // a value that does not fit its column's type
                }
                if (kinds[c] == Kind.Decimal)
                    scales[c] = rows.Select(r => r[c] is decimal d ? d.Scale : (byte)0).DefaultIfEmpty().Max();
                if (kinds[c] == Kind.Text && rows.Any(r => r[c] is string s && s.Length > 4000))
                    kinds[c] = Kind.LongText;
            }

            w.Write((byte)0x81);
            w.Write((ushort)count);
            for (int c = 0; c < count; c++)
            {
                w.Write(0);
                w.Write((ushort)0x0009);
                switch (kinds[c])
                {
                    case Kind.Int: w.Write(new byte[] { 0x26, 4 }); break;
                    case Kind.BigInt: w.Write(new byte[] { 0x26, 8 }); break;
                    case Kind.Bit: w.Write(new byte[] { 0x68, 1 }); break;
                    case Kind.Float: w.Write(new byte[] { 0x6D, 8 }); break;
                    case Kind.DateTime: w.Write(new byte[] { 0x6F, 8 }); break;
                    case Kind.Guid: w.Write(new byte[] { 0x24, 16 }); break;
                    // Decimal columns always go out with precision 38 and the largest scale among
                    // their values, where SQL Server sends the column's declared precision and
                    // scale.
                    case Kind.Decimal: w.Write(new byte[] { 0x6A, 17, 38, scales[c] }); break;
                    case Kind.Binary: w.Write(new byte[] { 0xA5, 0xFF, 0xFF }); break;
                    default:
                        w.Write((byte)0xE7);
                        // Text columns are announced as NVARCHAR with a fixed 8000-byte limit, or
                        // as max, whatever their declared length, where SQL Server sends the
                        // declared length.
                        w.Write(kinds[c] == Kind.Text ? (ushort)8000 : (ushort)0xFFFF);
                        w.Write(Collation);
                        break;
                }
                BVarChar(reader.GetName(c));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int c = 0; c < count; c++)
                    WriteValue(row[c], kinds[c], scales[c]);
            }
            return rows.Count;
        }

        private static Kind KindOf(string type)
        {
            type = type.ToUpperInvariant();
            bool Has(params string[] parts) => parts.Any(type.Contains);
            return Has("UNIQUE") ? Kind.Guid : Has("BIGINT") ? Kind.BigInt : Has("INT") ? Kind.Int : Has("BIT") ? Kind.Bit
                : Has("DATE", "TIME") ? Kind.DateTime : Has("DEC", "NUMERIC", "MONEY") ? Kind.Decimal
                : Has("FLOA", "REAL", "DOUB") ? Kind.Float : Has("BLOB", "BINARY", "IMAGE") ? Kind.Binary : Kind.Text;
        }

        private static object Convert(object v, Kind kind)
        {
            if (v is DBNull) return v;
            switch (kind)
            {
                case Kind.Int: return System.Convert.ToInt32(v, Inv);
                case Kind.BigInt: return System.Convert.ToInt64(v, Inv);
                case Kind.Bit: return System.Convert.ToInt64(v, Inv) != 0;
                case Kind.Float: return System.Convert.ToDouble(v, Inv);
                case Kind.DateTime: return DateTime.Parse((string)v, Inv);
                case Kind.Guid: return v is byte[] b ? new Guid(b) : Guid.Parse((string)v);
                case Kind.Decimal: return System.Convert.ToDecimal(v, Inv);
                case Kind.Binary: return (byte[])v;
                default: return System.Convert.ToString(v, Inv);
            }
        }

        private void WriteValue(object v, Kind kind, byte scale)
        {
            if (kind == Kind.Text)
            {
                if (v is string s)
                {
                    w.Write((ushort)(2 * s.Length));
                    w.Write(Encoding.Unicode.GetBytes(s));
                }
                else w.Write((ushort)0xFFFF);
                return;
            }
            if (kind == Kind.Binary || kind == Kind.LongText)   // PLP: total, one chunk, terminator
            {
                var data = v is string s ? Encoding.Unicode.GetBytes(s) : v as byte[];
                w.Write(data == null ? ulong.MaxValue : (ulong)data.Length);
                if (data == null) return;
                if (data.Length > 0)
                {
                    w.Write(data.Length);
                    w.Write(data);
                }
                w.Write(0);
                return;
            }
            if (v is DBNull)
            {
                w.Write((byte)0);
                return;
            }
            switch (kind)
            {
                case Kind.Int: w.Write((byte)4); w.Write((int)v); break;
                case Kind.BigInt: w.Write((byte)8); w.Write((long)v); break;
                case Kind.Bit: w.Write((byte)1); w.Write((bool)v); break;
                case Kind.Float: w.Write((byte)8); w.Write((double)v); break;
                case Kind.Guid: w.Write((byte)16); w.Write(((Guid)v).ToByteArray()); break;
                case Kind.DateTime:
                    var d = (DateTime)v;
                    w.Write((byte)8);
                    w.Write((d.Date - new DateTime(1900, 1, 1)).Days);
                    w.Write((uint)Math.Round(d.TimeOfDay.Ticks * 3 / 100000.0));
                    break;
                default:   // decimal: sign and the 16-byte mantissa at the column's scale
                    var dec = (decimal)v;
                    int[] bits = decimal.GetBits(dec);
                    var mantissa = (new BigInteger((uint)bits[2]) << 64 | new BigInteger((uint)bits[1]) << 32 | (uint)bits[0]) * BigInteger.Pow(10, scale - dec.Scale);
                    var bytes = new byte[16];
                    mantissa.TryWriteBytes(bytes, out _, isUnsigned: true);
                    w.Write((byte)17);
                    w.Write(dec < 0 ? (byte)0 : (byte)1);
                    w.Write(bytes);
                    break;
            }
        }

        private void Error(int number, string message)
        {
            w.Write((byte)0xAA);
            w.Write((ushort)(14 + 2 * message.Length));
            w.Write(number);
            w.Write(new byte[] { 1, 16 });   // state, class
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            w.Write(new byte[] { 0, 0 });   // server and procedure names
            w.Write(1);
        }

        private void Done(byte token, ushort status, ushort command, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        private void BVarChar(string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
    }
}
