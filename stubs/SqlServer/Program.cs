// Stand-in for SQL Server: listens on 127.0.0.1 and speaks enough of the TDS protocol for Mono's
// System.Data.SqlClient (login without encryption, SQL batches, sp_executesql RPCs, results, row
// counts, errors, transactions, connection reset and the browse-mode schema that
// SqlCommandBuilder asks for). Every statement runs unchanged on SQLite through Mono.Data.Sqlite.
// Usage: mono SqlServerStandIn.exe <port> <sqlite file>
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            string database = Path.GetFullPath(args[1]);
            listener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + args[0] + " over " + database);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client, database).Run()) { IsBackground = true }.Start();
            }
        }
    }

    internal class Session
    {
        private enum Kind { Int4, Int8, Bit, Float, DateTime, Guid, NVarChar, VarBinary }

        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        private static long sm_transactionId;

        private readonly TcpClient m_client;
        private readonly Stream m_net;
        private readonly SqliteConnection m_db;
        private readonly MemoryStream m_out = new MemoryStream();
        private readonly BinaryWriter w;
        private int m_packetSize = 4096;
        private byte[] m_transaction = new byte[8];

        public Session(TcpClient client, string database)
        {
            m_client = client;
            m_net = client.GetStream();
            w = new BinaryWriter(m_out, Encoding.Unicode);
            m_db = new SqliteConnection("Data Source=" + database + ";Journal Mode=WAL");
            m_db.Open();
        }

        public void Run()
        {
            try
            {
                byte type, status;
                byte[] message;
                while ((message = ReadMessage(out type, out status)) != null)
                {
                    BinaryReader r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                    // A reset-connection flag only rolls back here, ignoring the error when no
                    // transaction is open; SQL Server resets the whole session state.
                    if ((status & 0x08) != 0)
                    {
                        try { Exec("ROLLBACK"); } catch (SqliteException) { }
                    }
                    switch (type)
                    {
                        case 0x12: PreLogin(); break;
                        case 0x10: Login(message); break;
                        case 0x01: SkipHeaders(r); Execute(Encoding.Unicode.GetString(r.ReadBytes(message.Length)), null, false, false); break;
                        case 0x03: Rpc(r); break;
                        case 0x0E: TransactionManager(r); break;
                        // Attention gets a DONE with the attention flag and cancels nothing,
                        // because each request has run to its end before the next message is read;
                        // SQL Server stops the running request.
                        case 0x06: Done(0xFD, 0x20, 0, 0); break;
                    }
                    Send();
                }
            }
            catch (Exception ex)
            {
                if (!(ex is IOException)) Console.WriteLine(ex);
            }
            finally
            {
                m_db.Dispose();
                m_client.Close();
            }
        }

        #region packets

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
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(body))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private bool ReadFully(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                if ((n = m_net.Read(buffer, read, buffer.Length - read)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Sends what was written as type 4 packets cut at the client's packet size.</summary>
        private void Send()
        {
            byte[] data = m_out.ToArray();
            int chunk = m_packetSize - 8, id = 1;
            for (int offset = 0; offset < data.Length || offset == 0; offset += chunk)
            {
                int length = Math.Min(chunk, data.Length - offset);
                bool last = offset + length >= data.Length;
                // The SPID bytes stay zero, where SQL Server sends the session's id.
                byte[] header = { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)id++, 0 };
                m_net.Write(header, 0, 8);
                m_net.Write(data, offset, length);
                if (last) break;
            }
            m_out.SetLength(0);
        }

        private void PreLogin()
        {
            // VERSION, ENCRYPTION = not supported, INSTOPT, MARS; data begins after 4 * 5 + 1 bytes.
            w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
                8, 0, 0, 0, 0, 0, 2, 0, 0 });
        }

        /// <summary>
        /// Any login succeeds: the user name and password in LOGIN7 are never read, whereas SQL
        /// Server checks them before answering.
        /// </summary>
        private void Login(byte[] login7)
        {
            Token(0xAD, t =>
            {
                t.Write((byte)1);
                t.Write(new byte[] { 0x74, 0, 0, 4 });
                WriteB(t, "SQL Server stand-in");
                t.Write(new byte[] { 8, 0, 0, 0 }); // a major below 9 keeps the client off sys.* queries
            });
            EnvChange(7, Collation, new byte[0]);
            m_packetSize = BitConverter.ToInt32(login7, 8);
            Token(0xE3, t => { t.Write((byte)4); WriteB(t, m_packetSize.ToString()); WriteB(t, "4096"); });
            Done(0xFD, 0, 0, 0);
        }

        private static void SkipHeaders(BinaryReader r)
        {
            // Skipping the headers also drops the transaction descriptor the client sends, so
            // every statement runs in whatever SQLite transaction the session has open.
            r.BaseStream.Position = r.ReadUInt32();
        }

        #endregion

        #region requests

        private void TransactionManager(BinaryReader r)
        {
            SkipHeaders(r);
            ushort request = r.ReadUInt16();
            try
            {
                // Only request 5 begins and request 7 commits; any other request rolls back. The
                // isolation level sent with a begin is not read, so SQLite's own isolation
                // applies, unlike SQL Server.
                if (request == 5)
                {
                    Exec("BEGIN");
                    // The descriptor is only a process-wide counter, not one SQL Server would
                    // issue.
                    m_transaction = BitConverter.GetBytes(Interlocked.Increment(ref sm_transactionId));
                    EnvChange(8, m_transaction, new byte[0]);
                }
                else
                {
                    Exec(request == 7 ? "COMMIT" : "ROLLBACK");
                    EnvChange((byte)(request == 7 ? 9 : 10), new byte[0], m_transaction);
                }
                Done(0xFD, 0, 0, 0);
            }
            catch (SqliteException ex)
            {
                Error(ex.Message);
                Done(0xFD, 0x02, 0, 0);
            }
        }

        /// <summary>One or more sp_executesql calls: the statement, its declarations, then its parameters.</summary>
        private void Rpc(BinaryReader r)
        {
            SkipHeaders(r);
            Stream s = r.BaseStream;
            while (s.Position < s.Length)
            {
                ushort nameLength = r.ReadUInt16();
                // The procedure name or id and the option flags are skipped, so every RPC runs as
                // sp_executesql. Parameter 0 is the statement, parameter 1 (the declarations) is
                // dropped, and the rest bind to SQLite by name; SQL Server calls the named
                // procedure and checks the declarations.
                r.ReadBytes(nameLength == 0xFFFF ? 2 : nameLength * 2);
                r.ReadUInt16();
                string statement = null;
                List<SqliteParameter> parameters = new List<SqliteParameter>();
                for (int index = 0; s.Position < s.Length && PeekByte(s) != 0xFF; index++)
                {
                    string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                    r.ReadByte();
                    object value = ReadValue(r);
                    if (index == 0)
                        statement = (string)value;
                    else if (index > 1)
                        parameters.Add(new SqliteParameter(name, value));
                }
                bool more = s.Position < s.Length;
                if (more) s.ReadByte();
                Execute(statement, parameters, true, more);
            }
        }

        private static int PeekByte(Stream s)
        {
            int b = s.ReadByte();
            s.Position--;
            return b;
        }

        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x6C: // NUMERICN, DECIMALN
                case 0x6A:
                    {
                        r.ReadBytes(2);
                        byte scale = r.ReadByte();
                        int length = r.ReadByte();
                        if (length == 0) return DBNull.Value;
                        bool negative = r.ReadByte() == 0;
                        byte[] m = new byte[16];
                        r.ReadBytes(length - 1).CopyTo(m, 0);
                        return new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), negative, scale);
                    }
                case 0xE7: // NVARCHAR
                case 0xA5: // BIGVARBIN
                    {
                        ushort max = r.ReadUInt16();
                        if (type == 0xE7) r.ReadBytes(5);
                        byte[] data = ReadVariable(r, max);
                        if (data == null) return DBNull.Value;
                        return type == 0xE7 ? (object)Encoding.Unicode.GetString(data) : data;
                    }
                default: // INTN, BITN, FLTN, DATETIMN, GUID: max length, then length and value
                    {
                        r.ReadByte();
                        int length = r.ReadByte();
                        byte[] b = r.ReadBytes(length);
                        if (length == 0) return DBNull.Value;
                        switch (type)
                        {
                            case 0x26: return length == 1 ? b[0] : length == 2 ? BitConverter.ToInt16(b, 0) : length == 4 ? BitConverter.ToInt32(b, 0) : (object)BitConverter.ToInt64(b, 0);
                            case 0x68: return b[0] != 0;
                            case 0x6D: return length == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                            case 0x6F:
                                return length == 4
                                    ? Epoch.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2))
                                    : Epoch.AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) * 10 / 3.0));
                            case 0x24: return new Guid(b);
                        }
                        // Any other type throws out of Rpc, past Execute's error handling, so Run
                        // ends the session where SQL Server would answer with an error.
                        throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
                    }
            }
        }

        private static byte[] ReadVariable(BinaryReader r, ushort max)
        {
            if (max != 0xFFFF)
            {
                ushort length = r.ReadUInt16();
                return length == 0xFFFF ? null : r.ReadBytes(length);
            }
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            MemoryStream data = new MemoryStream();
            for (uint chunk; (chunk = r.ReadUInt32()) != 0; )
            {
                data.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
            }
            return data.ToArray();
        }

        private void Execute(string sql, List<SqliteParameter> parameters, bool rpc, bool more)
        {
            // The schema-only batch of SqlCommandBuilder: SET FMTONLY ON returns metadata and no
            // rows, SET NO_BROWSETABLE ON adds table and key information.
            bool fmtOnly = Regex.IsMatch(sql, @"SET\s+FMTONLY\s+ON", RegexOptions.IgnoreCase);
            bool browse = Regex.IsMatch(sql, @"SET\s+NO_BROWSETABLE\s+ON", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"SET\s+(FMTONLY|NO_BROWSETABLE)\s+(ON|OFF)\s*;?", "", RegexOptions.IgnoreCase);
            ushort last = (ushort)(more ? 0x01 : 0);
            byte done = (byte)(rpc ? 0xFE : 0xFD);
            try
            {
                if (fmtOnly) Exec("SAVEPOINT fmtonly");
                long before = TotalChanges();
                bool results = false;
                using (SqliteCommand command = new SqliteCommand(sql, m_db))
                {
                    if (parameters != null) parameters.ForEach(p => command.Parameters.Add(p));
                    CommandBehavior behavior = fmtOnly ? CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo
                        : browse ? CommandBehavior.KeyInfo : CommandBehavior.Default;
                    using (SqliteDataReader reader = command.ExecuteReader(behavior))
                    {
                        do
                        {
                            if (reader.VisibleFieldCount == 0) continue;
                            results = true;
                            long rows = Result(reader, browse);
                            Done((byte)(rpc ? 0xFF : 0xFD), 0x11, 0xC1, rows);
                        } while (reader.NextResult());
                    }
                }
                long changes = TotalChanges() - before;
                Done(done, (ushort)(last | (results ? 0 : 0x10)), 0, changes);
            }
            catch (Exception ex)
            {
                Error(ex.Message);
                Done(done, (ushort)(last | 0x02), 0, 0);
            }
            finally
            {
                if (fmtOnly) Exec("ROLLBACK TO fmtonly; RELEASE fmtonly");
            }
        }

        #endregion

        #region results

        /// <summary>COLMETADATA, browse information and rows; each column's type comes from its values.</summary>
        private long Result(SqliteDataReader reader, bool browse)
        {
            int count = reader.VisibleFieldCount;
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] values = new object[count];
                for (int i = 0; i < count; i++) values[i] = reader.GetValue(i);
                rows.Add(values);
            }

            Kind[] kinds = new Kind[count];
            w.Write((byte)0x81);
            w.Write((ushort)count);
            for (int i = 0; i < count; i++)
            {
                // A column's kind follows its first non-null value, else SQLite's field type,
                // where SQL Server sends the declared type; later values of another type are still
                // written as the first value's kind.
                Type type = reader.GetFieldType(i);
                foreach (object[] row in rows)
                {
                    if (row[i] != DBNull.Value) { type = row[i].GetType(); break; }
                }
                kinds[i] = KindOf(type);
                w.Write(0u);
                w.Write((ushort)0x09); // nullable, updatable
                WriteTypeInfo(kinds[i]);
                WriteB(w, reader.GetName(i));
            }
            if (browse) BrowseInfo(reader, count);

            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < count; i++) WriteValue(kinds[i], row[i]);
            }
            return rows.Count;
        }

        /// <summary>TABNAME and COLINFO from SQLite's column metadata.</summary>
        private void BrowseInfo(SqliteDataReader reader, int count)
        {
            DataTable schema = reader.GetSchemaTable();
            List<string> tables = new List<string>();
            for (int i = 0; i < count; i++)
            {
                string table = schema.Rows[i]["BaseTableName"] as string;
                if (!string.IsNullOrEmpty(table) && !tables.Contains(table)) tables.Add(table);
            }
            Token(0xA4, t => tables.ForEach(table => { t.Write((byte)1); WriteUS(t, table); }));
            Token(0xA5, t =>
            {
                for (int i = 0; i < count; i++)
                {
                    DataRow column = schema.Rows[i];
                    int table = tables.IndexOf(column["BaseTableName"] as string) + 1;
                    string baseName = column["BaseColumnName"] as string ?? reader.GetName(i);
                    bool renamed = baseName != reader.GetName(i);
                    t.Write((byte)(i + 1));
                    t.Write((byte)table);
                    t.Write((byte)((true.Equals(column["IsKey"]) ? 0x08 : 0) | (table == 0 ? 0x04 : 0) | (renamed ? 0x20 : 0)));
                    if (renamed) WriteB(t, baseName);
                }
            });
        }

        private static Kind KindOf(Type type)
        {
            if (type == typeof(int) || type == typeof(short) || type == typeof(byte)) return Kind.Int4;
            if (type == typeof(long)) return Kind.Int8;
            if (type == typeof(bool)) return Kind.Bit;
            // A decimal goes out as an 8-byte float, unlike SQL Server's exact decimal type.
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal)) return Kind.Float;
            if (type == typeof(DateTime)) return Kind.DateTime;
            if (type == typeof(Guid)) return Kind.Guid;
            if (type == typeof(byte[])) return Kind.VarBinary;
            return Kind.NVarChar;
        }

        private static readonly byte[] FixedType = { 0x26, 0x26, 0x68, 0x6D, 0x6F, 0x24 };
        private static readonly byte[] FixedSize = { 4, 8, 1, 8, 8, 16 };

        private void WriteTypeInfo(Kind kind)
        {
            if (kind < Kind.NVarChar)
            {
                w.Write(FixedType[(int)kind]);
                w.Write(FixedSize[(int)kind]);
                return;
            }
            // Every string and binary column uses the chunked (max) form, whatever its values' length.
            w.Write((byte)(kind == Kind.NVarChar ? 0xE7 : 0xA5));
            w.Write((ushort)0xFFFF);
            if (kind == Kind.NVarChar) w.Write(Collation);
        }

        private void WriteValue(Kind kind, object value)
        {
            if (kind >= Kind.NVarChar)
            {
                if (value == DBNull.Value) { w.Write(ulong.MaxValue); return; }
                byte[] data = kind == Kind.VarBinary ? (byte[])value : Encoding.Unicode.GetBytes(Convert.ToString(value));
                w.Write((ulong)data.Length);
                if (data.Length > 0) { w.Write(data.Length); w.Write(data); }
                w.Write(0);
                return;
            }
            if (value == DBNull.Value) { w.Write((byte)0); return; }
            w.Write(FixedSize[(int)kind]);
            switch (kind)
            {
                case Kind.Int4: w.Write(Convert.ToInt32(value)); break;
                case Kind.Int8: w.Write(Convert.ToInt64(value)); break;
                case Kind.Bit: w.Write(Convert.ToBoolean(value)); break;
                case Kind.Float: w.Write(Convert.ToDouble(value)); break;
                case Kind.Guid: w.Write(((Guid)value).ToByteArray()); break;
                case Kind.DateTime:
                    DateTime time = (DateTime)value;
                    w.Write((int)(time.Date - Epoch).TotalDays);
                    w.Write((uint)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
            }
        }

        #endregion

        #region tokens

        private void Token(byte type, Action<BinaryWriter> body)
        {
            MemoryStream data = new MemoryStream();
            body(new BinaryWriter(data, Encoding.Unicode));
            w.Write(type);
            w.Write((ushort)data.Length);
            w.Write(data.ToArray());
        }

        private void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            Token(0xE3, t =>
            {
                t.Write(type);
                t.Write((byte)newValue.Length);
                t.Write(newValue);
                t.Write((byte)oldValue.Length);
                t.Write(oldValue);
            });
        }

        private void Done(byte token, ushort status, ushort command, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        private void Error(string message)
        {
            Token(0xAA, t =>
            {
                t.Write(50000);
                t.Write((byte)1);
                t.Write((byte)16);
                WriteUS(t, message);
                WriteB(t, "stand-in");
                WriteB(t, "");
                t.Write(1);
            });
        }

        private static void WriteB(BinaryWriter t, string text)
        {
            t.Write((byte)text.Length);
            t.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void WriteUS(BinaryWriter t, string text)
        {
            t.Write((ushort)text.Length);
            t.Write(Encoding.Unicode.GetBytes(text));
        }

        #endregion

        private void Exec(string sql)
        {
            using (SqliteCommand command = new SqliteCommand(sql, m_db)) command.ExecuteNonQuery();
        }

        private long TotalChanges()
        {
            using (SqliteCommand command = new SqliteCommand("SELECT total_changes()", m_db)) return (long)command.ExecuteScalar();
        }
    }
}
