// A stand-in for SQL Server: the part of TDS 7.4 that Mono's System.Data.SqlClient uses, listening on
// 127.0.0.1. Each connection's database is a SQLite file (DATABASE.db in the data folder), and SQLite
// does the real work: batches, sp_executesql, transactions, errors, and the catalog that sp_databases
// and INFORMATION_SCHEMA show.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        private readonly TcpListener listener;
        private readonly string dataFolder;

        /// <summary>Port 0 takes a free port; Port tells which once started.</summary>
        public TdsServer(int port, string dataFolder)
        {
            // Listens only on the loopback address, unlike SQL Server, whose listening addresses
            // are configurable and can accept connections from other hosts.
            listener = new TcpListener(IPAddress.Loopback, port);
            this.dataFolder = dataFolder;
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            Directory.CreateDirectory(dataFolder);
            listener.Start();
            Thread accept = new Thread(() =>
            {
                while (true)
                {
                    Session session = new Session(listener.AcceptTcpClient(), dataFolder);
                    new Thread(session.Run) { IsBackground = true }.Start();
                }
            });
            accept.IsBackground = true;
            accept.Start();
        }
    }

    internal class Session
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly string dataFolder;
        private SQLiteConnection db;
        private SQLiteTransaction transaction;
        private string database;
        private long transactionId;

        public Session(TcpClient client, string dataFolder)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.dataFolder = dataFolder;
        }

        public void Run()
        {
            try
            {
                byte type, status;
                byte[] message;
                while ((message = ReadMessage(out type, out status)) != null)
                {
                    if ((status & 0x08) != 0)
                    {
                        EndTransaction(false); // a pooled connection is being reset
                    }
                    MemoryStream answer = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(answer, Encoding.Unicode);
                    try
                    {
                        Handle(type, message, w);
                    }
                    catch (Exception e) when (!(e is IOException))
                    {
                        answer.SetLength(0);
                        Error(w, e is SQLiteException ? ((SQLiteException)e).Message : e.Message);
                        WriteDone(w, type == 0x03 ? DoneProc : Done, 0x02, 0, 0);
                    }
                    Send(answer.ToArray());
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                EndTransaction(false);
                if (db != null)
                {
                    db.Dispose();
                }
                client.Close();
            }
        }

        private void Handle(byte type, byte[] message, BinaryWriter w)
        {
            switch (type)
            {
                case 0x12:
                    Prelogin(w);
                    break;
                case 0x10:
                    Login(message, w);
                    break;
                case 0x01:
                    int headers = BitConverter.ToInt32(message, 0);
                    Execute(w, Encoding.Unicode.GetString(message, headers, message.Length - headers), new List<SQLiteParameter>(), false);
                    break;
                case 0x03:
                    Rpc(message, w);
                    break;
                case 0x0E:
                    TransactionManager(message, w);
                    break;
                case 0x06:
                    // Messages are handled one after another, so by the time an attention is read
                    // the earlier request has already run to its end and nothing is cancelled,
                    // unlike SQL Server, which stops the running request.
                    WriteDone(w, Done, 0x20, 0, 0); // attention: acknowledged
                    break;
                default:
                    throw new NotSupportedException("TDS message type 0x" + type.ToString("X2"));
            }
        }

        private void Prelogin(BinaryWriter w)
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID (empty), MARS (off).
            byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Write((byte)i);
                WriteBigEndian(w, offset);
                WriteBigEndian(w, options[i].Length);
                offset += options[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (byte[] option in options)
            {
                w.Write(option);
            }
        }

        private void Login(byte[] message, BinaryWriter w)
        {
            int offset = BitConverter.ToUInt16(message, 68), length = BitConverter.ToUInt16(message, 70);
            // No user name or password is checked, unlike SQL Server, which rejects bad
            // credentials; a database with no file gets a new empty SQLite file instead of the
            // login failure SQL Server gives for an unknown database.
            database = length > 0 ? Encoding.Unicode.GetString(message, offset, length * 2) : "master";
            db = new SQLiteConnection("Data Source=" + Path.Combine(dataFolder, database + ".db"));
            db.Open();
            // Only TABLES and COLUMNS exist here, each with a few of the columns SQL Server's
            // views have; they are refilled before each statement whose text contains
            // INFORMATION_SCHEMA.
            using (SQLiteCommand cmd = new SQLiteCommand(
                "ATTACH DATABASE ':memory:' AS INFORMATION_SCHEMA;" +
                "CREATE TABLE INFORMATION_SCHEMA.TABLES (TABLE_CATALOG nvarchar, TABLE_SCHEMA nvarchar, TABLE_NAME nvarchar, TABLE_TYPE nvarchar);" +
                "CREATE TABLE INFORMATION_SCHEMA.COLUMNS (TABLE_CATALOG nvarchar, TABLE_SCHEMA nvarchar, TABLE_NAME nvarchar, COLUMN_NAME nvarchar, " +
                "ORDINAL_POSITION int, COLUMN_DEFAULT nvarchar, IS_NULLABLE nvarchar, DATA_TYPE nvarchar)", db))
            {
                cmd.ExecuteNonQuery();
            }

            Token(w, 0xE3, b => { b.Write((byte)7); b.Write((byte)Collation.Length); b.Write(Collation); b.Write((byte)0); });
            Token(w, 0xE3, b => { b.Write((byte)1); WriteBVarChar(b, database); WriteBVarChar(b, ""); });
            Token(w, 0xAD, b =>
            {
                b.Write((byte)1);
                b.Write(new byte[] { 0x74, 0, 0, 4 });
                WriteBVarChar(b, "SQL Server stand-in");
                b.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            });
            WriteDone(w, Done, 0, 0, 0);
        }

        private void Rpc(byte[] message, BinaryWriter w)
        {
            int pos = BitConverter.ToInt32(message, 0);
            int nameLength = BitConverter.ToUInt16(message, pos);
            pos += 2;
            string procedure;
            if (nameLength == 0xFFFF)
            {
                int id = BitConverter.ToUInt16(message, pos);
                procedure = id == 10 ? "sp_executesql" : "procedure " + id;
                pos += 2;
            }
            else
            {
                procedure = Encoding.Unicode.GetString(message, pos, nameLength * 2);
                pos += nameLength * 2;
            }
            pos += 2; // option flags

            List<SQLiteParameter> parameters = new List<SQLiteParameter>();
            while (pos < message.Length)
            {
                int length = message[pos++];
                string name = Encoding.Unicode.GetString(message, pos, length * 2);
                pos += length * 2 + 1; // name, status flags
                parameters.Add(new SQLiteParameter(name, ReadValue(message, ref pos)));
            }

            if (procedure == "sp_executesql")
            {
                // The statement, then the declarations; the caller's parameters follow.
                string sql = (string)parameters[0].Value;
                parameters.RemoveRange(0, 2);
                Execute(w, sql, parameters, true);
            }
            else if (procedure.Equals("sp_databases", StringComparison.OrdinalIgnoreCase))
            {
                List<object[]> rows = new List<object[]>();
                foreach (string file in Directory.GetFiles(dataFolder, "*.db"))
                {
                    rows.Add(new object[] { Path.GetFileNameWithoutExtension(file), (int)(new FileInfo(file).Length / 1024), DBNull.Value });
                }
                rows.Sort((a, b) => string.CompareOrdinal((string)a[0], (string)b[0]));
                WriteResult(w, new[] { "DATABASE_NAME", "DATABASE_SIZE", "REMARKS" }, new[] { "nvarchar", "int", "nvarchar" }, rows, DoneInProc);
                w.Write((byte)0x79); // RETURNSTATUS
                w.Write(0);
                WriteDone(w, DoneProc, 0, 0, 0);
            }
            else
            {
                // Any procedure other than sp_executesql and sp_databases fails here, while SQL
                // Server would run a procedure that exists in the database.
                throw new NotSupportedException("Could not find stored procedure '" + procedure + "'.");
            }
        }

        private static object ReadValue(byte[] m, ref int pos)
        {
            byte type = m[pos++];
            if (type == 0x6A || type == 0x6C)
            {
                // DECIMALN, NUMERICN: maximum length, precision, scale; then length, sign (1 positive)
                // and the magnitude as a little-endian integer, scaled; length 0 is NULL.
                byte scale = m[pos + 2];
                int length = m[pos + 3];
                pos += 4 + length;
                if (length == 0)
                {
                    return DBNull.Value;
                }
                int start = pos - length + 1;
                int[] magnitude = new int[3];
                for (int i = 0; i < 3 && 4 * i < length - 1; i++)
                {
                    magnitude[i] = BitConverter.ToInt32(m, start + 4 * i);
                }
                return new decimal(magnitude[0], magnitude[1], magnitude[2], m[start - 1] == 0, scale);
            }
            if (type == 0x26 || type == 0x6D || type == 0x6F || type == 0x68)
            {
                // INTN, FLTN, DATETIMEN, BITN: maximum length, then length and value.
                int length = m[pos + 1];
                pos += 2;
                object value;
                if (length == 0)
                {
                    return DBNull.Value;
                }
                else if (type == 0x26)
                {
                    value = length == 1 ? m[pos] : length == 2 ? BitConverter.ToInt16(m, pos) : length == 4 ? BitConverter.ToInt32(m, pos) : (object)BitConverter.ToInt64(m, pos);
                }
                else if (type == 0x6D)
                {
                    value = length == 4 ? BitConverter.ToSingle(m, pos) : BitConverter.ToDouble(m, pos);
                }
                else if (type == 0x68)
                {
                    value = m[pos] != 0;
                }
                else if (length == 8)
                {
                    value = new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(m, pos))
                        .AddTicks((long)Math.Round(BitConverter.ToUInt32(m, pos + 4) * (TimeSpan.TicksPerSecond / 300.0)));
                }
                else
                {
                    value = new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(m, pos)).AddMinutes(BitConverter.ToUInt16(m, pos + 2));
                }
                pos += length;
                return value;
            }
            if (type != 0xE7)
            {
                throw new NotSupportedException("TDS parameter type 0x" + type.ToString("X2"));
            }
            // NVARCHAR: maximum length, collation, then the value; 0xFFFF as maximum means PLP chunks.
            int max = BitConverter.ToUInt16(m, pos);
            pos += 7;
            if (max != 0xFFFF)
            {
                int length = BitConverter.ToUInt16(m, pos);
                pos += 2;
                if (length == 0xFFFF)
                {
                    return DBNull.Value;
                }
                pos += length;
                return Encoding.Unicode.GetString(m, pos - length, length);
            }
            long total = BitConverter.ToInt64(m, pos);
            pos += 8;
            if (total == -1)
            {
                return DBNull.Value;
            }
            StringBuilder text = new StringBuilder();
            for (int chunk; (chunk = BitConverter.ToInt32(m, pos)) != 0; pos += chunk)
            {
                pos += 4;
                text.Append(Encoding.Unicode.GetString(m, pos, chunk));
            }
            pos += 4;
            return text.ToString();
        }

        private void Execute(BinaryWriter w, string sql, List<SQLiteParameter> parameters, bool rpc)
        {
            if (sql.IndexOf("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                FillInformationSchema();
            }
            // The statement text goes to SQLite unchanged, so it must be SQLite syntax; T-SQL that
            // SQLite does not know fails, unlike on SQL Server.
            using (SQLiteCommand cmd = new SQLiteCommand(sql, db, transaction))
            {
                cmd.Parameters.AddRange(parameters.ToArray());
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0)
                        {
                            continue;
                        }
                        string[] names = new string[reader.FieldCount], declared = new string[reader.FieldCount];
                        for (int i = 0; i < names.Length; i++)
                        {
                            names[i] = reader.GetName(i);
                            declared[i] = reader.GetDataTypeName(i);
                        }
                        List<object[]> rows = new List<object[]>();
                        while (reader.Read())
                        {
                            object[] row = new object[names.Length];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                        WriteResult(w, names, declared, rows, rpc ? DoneInProc : Done);
                    }
                    while (reader.NextResult());

                    int affected = reader.RecordsAffected;
                    int counted = affected >= 0 ? 0x10 : 0;
                    if (rpc)
                    {
                        WriteDone(w, DoneInProc, 0x01 | counted, 0, Math.Max(affected, 0));
                        WriteDone(w, DoneProc, 0, 0, 0);
                    }
                    else
                    {
                        WriteDone(w, Done, counted, 0, Math.Max(affected, 0));
                    }
                }
            }
        }

        /// <summary>Fills the attached INFORMATION_SCHEMA from SQLite's own catalog of the database.</summary>
        private void FillInformationSchema()
        {
            const string objects = " WHERE m.type IN ('table', 'view') AND m.name NOT LIKE 'sqlite\\_%' ESCAPE '\\'";
            // Every table and view is reported under schema dbo, and DATA_TYPE is the lowercased
            // SQLite declared type with any size in parentheses cut off, e.g. "VARCHAR(50)" gives
            // "varchar"; SQL Server reports the real schemas and keeps lengths in separate
            // columns.
            using (SQLiteCommand cmd = new SQLiteCommand(
                "DELETE FROM INFORMATION_SCHEMA.TABLES; DELETE FROM INFORMATION_SCHEMA.COLUMNS;" +
                "INSERT INTO INFORMATION_SCHEMA.TABLES SELECT @catalog, 'dbo', m.name, CASE m.type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END FROM main.sqlite_master m" + objects + ";" +
                "INSERT INTO INFORMATION_SCHEMA.COLUMNS SELECT @catalog, 'dbo', m.name, p.name, p.cid + 1, p.dflt_value, " +
                "CASE WHEN p.\"notnull\" OR p.pk THEN 'NO' ELSE 'YES' END, " +
                "lower(trim(CASE WHEN instr(p.type, '(') > 0 THEN substr(p.type, 1, instr(p.type, '(') - 1) ELSE p.type END)) " +
                "FROM main.sqlite_master m, pragma_table_info(m.name) p" + objects,
                db, transaction))
            {
                cmd.Parameters.AddWithValue("@catalog", database);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>COLMETADATA, the rows, then a DONE of the given kind counting them.</summary>
        private static void WriteResult(BinaryWriter w, string[] names, string[] declared, List<object[]> rows, byte done)
        {
            char[] kinds = new char[names.Length];
            w.Write((byte)0x81);
            w.Write((ushort)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                kinds[i] = Kind(declared[i], rows, i);
                w.Write(0);              // user type
                w.Write((ushort)0x0001); // nullable
                switch (kinds[i])
                {
                    case 'i': w.Write(new byte[] { 0x26, 4 }); break;
                    case 'l': w.Write(new byte[] { 0x26, 8 }); break;
                    case 'f': w.Write(new byte[] { 0x6D, 8 }); break;
                    case 'd': w.Write(new byte[] { 0x6F, 8 }); break;
                    case 'b': w.Write(new byte[] { 0x68, 1 }); break;
                    default:
                        w.Write((byte)0xE7);
                        w.Write((ushort)(kinds[i] == 'p' ? 0xFFFF : 8000));
                        w.Write(Collation);
                        break;
                }
                WriteBVarChar(w, names[i]);
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    WriteValue(w, kinds[i], row[i]);
                }
            }
            WriteDone(w, done, 0x11, 0xC1, rows.Count);
        }

        /// <summary>
        /// i int, l bigint, f float, d datetime, b bit, s nvarchar(4000), p nvarchar(max): from the
        /// declared type where there is one, else from the values.
        /// </summary>
        private static char Kind(string declared, List<object[]> rows, int column)
        {
            string d = (declared ?? "").ToUpperInvariant();
            object first = null;
            bool big = false, longText = false;
            foreach (object[] row in rows)
            {
                object v = row[column];
                first = first ?? (v is DBNull ? null : v);
                big |= v is long && ((long)v > int.MaxValue || (long)v < int.MinValue);
                longText |= v is string && ((string)v).Length > 4000;
            }
            if (d.Length == 0 && first != null)
            {
                d = first is DateTime ? "DATETIME" : first is bool ? "BIT" : first is string ? "TEXT"
                    : first is double || first is float || first is decimal ? "FLOAT" : "INT";
            }
            if (d.Contains("BIGINT") || (d.Contains("INT") && big)) return 'l';
            if (d.Contains("INT")) return 'i';
            if (d.Contains("BIT") || d.Contains("BOOL")) return 'b';
            if (d.Contains("DATE") || d.Contains("TIME")) return 'd';
            // Decimal, numeric and money columns are sent as float, unlike SQL Server, which sends
            // them with their exact decimal type.
            if (d.Contains("REAL") || d.Contains("FLOA") || d.Contains("DOUB") || d.Contains("DEC") || d.Contains("NUM") || d.Contains("MONEY")) return 'f';
            return longText ? 'p' : 's';
        }

        private static void WriteValue(BinaryWriter w, char kind, object value)
        {
            bool isNull = value == null || value is DBNull;
            if (kind == 's' || kind == 'p')
            {
                byte[] text = isNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                if (kind == 's')
                {
                    w.Write((ushort)(isNull ? 0xFFFF : text.Length));
                }
                else if (isNull)
                {
                    w.Write(-1L);
                }
                else
                {
                    w.Write((long)text.Length);
                    w.Write(text.Length);
                }
                if (!isNull)
                {
                    w.Write(text);
                }
                if (kind == 'p' && !isNull)
                {
                    w.Write(0);
                }
                return;
            }
            if (isNull)
            {
                w.Write((byte)0);
                return;
            }
            switch (kind)
            {
                case 'i': w.Write((byte)4); w.Write(Convert.ToInt32(value, CultureInfo.InvariantCulture)); break;
                case 'l': w.Write((byte)8); w.Write(Convert.ToInt64(value, CultureInfo.InvariantCulture)); break;
                case 'f': w.Write((byte)8); w.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture)); break;
                case 'b': w.Write((byte)1); w.Write((byte)(Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? 1 : 0)); break;
                default:
                    DateTime time = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                    w.Write((byte)8);
                    w.Write((time.Date - new DateTime(1900, 1, 1)).Days);
                    w.Write((uint)Math.Round(time.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                    break;
            }
        }

        private void TransactionManager(byte[] message, BinaryWriter w)
        {
            int request = BitConverter.ToUInt16(message, BitConverter.ToInt32(message, 0));
            if (request == 5)
            {
                transaction = db.BeginTransaction();
                transactionId++;
                Token(w, 0xE3, b => { b.Write((byte)8); b.Write((byte)8); b.Write(transactionId); b.Write((byte)0); });
            }
            else if (request == 7 || request == 8)
            {
                EndTransaction(request == 7);
                Token(w, 0xE3, b => { b.Write((byte)(request == 7 ? 9 : 10)); b.Write((byte)0); b.Write((byte)8); b.Write(transactionId); });
            }
            else
            {
                throw new NotSupportedException("Transaction request " + request);
            }
            WriteDone(w, Done, 0, 0, 0);
        }

        private void EndTransaction(bool commit)
        {
            if (transaction == null)
            {
                return;
            }
            if (commit)
            {
                transaction.Commit();
            }
            else
            {
                transaction.Rollback();
            }
            transaction.Dispose();
            transaction = null;
        }

        private static void Error(BinaryWriter w, string message)
        {
            Token(w, 0xAA, b =>
            {
                b.Write(50000); // number
                b.Write((byte)1); // state
                b.Write((byte)16); // class
                b.Write((ushort)message.Length);
                b.Write(Encoding.Unicode.GetBytes(message));
                WriteBVarChar(b, "SQL Server stand-in");
                WriteBVarChar(b, "");
                b.Write(1); // line
            });
        }

        private static void WriteDone(BinaryWriter w, byte token, int status, int command, long count)
        {
            w.Write(token);
            w.Write((ushort)status);
            w.Write((ushort)command);
            w.Write(count);
        }

        /// <summary>A token whose body is prefixed with its 2-byte length.</summary>
        private static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            MemoryStream buffer = new MemoryStream();
            body(new BinaryWriter(buffer));
            w.Write(token);
            w.Write((ushort)buffer.Length);
            w.Write(buffer.ToArray());
        }

        private static void WriteBVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void WriteBigEndian(BinaryWriter w, int value)
        {
            w.Write((byte)(value >> 8));
            w.Write((byte)value);
        }

        private byte[] ReadMessage(out byte type, out byte status)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = status = 0;
            do
            {
                if (!ReadFully(header))
                {
                    return null;
                }
                if (message.Length == 0)
                {
                    type = header[0];
                    status = header[1];
                }
                byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(payload))
                {
                    return null;
                }
                message.Write(payload, 0, payload.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private bool ReadFully(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Sends an answer as type 0x04 packets of at most 4096 bytes.</summary>
        private void Send(byte[] answer)
        {
            const int size = 4096 - 8;
            byte packet = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(size, answer.Length - offset);
                bool last = offset + length >= answer.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 51, packet++, 0 }, 0, 8);
                stream.Write(answer, offset, length);
                offset += length;
            }
            while (offset < answer.Length);
        }
    }
}
