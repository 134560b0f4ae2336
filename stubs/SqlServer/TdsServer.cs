// SQL Server stand-in: a small TDS 7.4 server on a loopback port that keeps its data in one SQLite file.
// It speaks only what Mono's System.Data.SqlClient sends for this program: PRELOGIN (no encryption),
// LOGIN7 (any login), SQL batches, RPC sp_executesql, transaction-manager requests, and SqlBulkCopy's
// INSERT BULK with its bulk-load rows. It is not Microsoft's server (see README).
// Usage: SqlServer PORT DATABASE_FILE [SCHEMA.sql ...]   (the schema files run once, on a new file)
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

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string database = "Data Source=" + args[1] + ";Pooling=False";
            if (!File.Exists(args[1]))
                using (SqliteConnection connection = new SqliteConnection(database))
                {
                    connection.Open();
                    foreach (string schema in args.Skip(2))
                        new SqliteCommand(File.ReadAllText(schema), connection).ExecuteNonQuery();
                }
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + args[0] + ", database " + args[1]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client, database).Run()).Start();
            }
        }
    }

    /// <summary>One client connection: its SQLite connection, its @@trancount and its pending INSERT BULK.</summary>
    class Session
    {
        const byte Int = 0x26, Float = 0x6D, DateTime8 = 0x6F, NVarChar = 0xE7;
        const int More = 0x01, Failed = 0x02, Count = 0x10;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x00 };   // Latin1_General_CI_AS
        static readonly byte[] None = new byte[0];
        static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly SqliteConnection db;
        readonly MemoryStream output = new MemoryStream();   // the reply under way, as tokens
        int tranCount;
        long tranId;
        bool fmtOnly;
        string bulkTable;

        public Session(TcpClient client, string database)
        {
            this.client = client;
            stream = client.GetStream();
            db = new SqliteConnection(database);
            db.Open();
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte type;
                    Reader request = new Reader(Receive(out type));
                    try
                    {
                        switch (type)
                        {
                            case 0x12:   // PRELOGIN: version 15.0.2000, encryption not supported
                                Bytes(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2 });
                                break;
                            case 0x10:
                                Login();
                                break;
                            case 0x01:
                                request.SkipHeaders();
                                Batch(request.Text(request.Left), null);
                                break;
                            case 0x03:
                                request.SkipHeaders();
                                ExecuteSql(request);
                                break;
                            case 0x0E:
                                request.SkipHeaders();
                                TransactionManager(request.U16());
                                break;
                            case 0x07:
                                BulkLoad(request);
                                break;
                            case 0x06:   // attention, which SqlBulkCopy sends when it is done
                                Done(0xFD, 0x20, 0);
                                break;
                            default:
                                throw new NotSupportedException("TDS message type 0x" + type.ToString("X2"));
                        }
                    }
                    catch (Exception e) when (!(e is IOException))
                    {
                        Error(e.Message);
                        Done(0xFD, Failed, 0);
                    }
                    Send();
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                db.Dispose();
                client.Close();
            }
        }

        /// <summary>One whole message, over as many packets as it takes; a reset of a pooled connection rolls back.</summary>
        byte[] Receive(out byte type)
        {
            MemoryStream message = new MemoryStream();
            while (true)
            {
                byte[] header = new byte[8];
                stream.ReadExactly(header);
                type = header[0];
                // Only an open transaction is undone when a pooled connection is reset, and SET
                // FMTONLY stays as it was. SQL Server's reset also restores the session's SET
                // options.
                if ((header[1] & 0x18) == 0x08 && tranCount > 0)
                {
                    Execute("ROLLBACK");
                    tranCount = 0;
                }
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
                if ((header[1] & 1) != 0)
                    return message.ToArray();
            }
        }

        void Send()
        {
            byte[] data = output.ToArray();
            output.SetLength(0);
            int offset = 0;
            byte packet = 1;
            do
            {
                // Each packet carries at most 4088 bytes of tokens, or 4096 with its header,
                // whatever packet size LOGIN7 asked for. SQL Server sends packets of the size
                // negotiated at login.
                int n = Math.Min(4088, data.Length - offset);
                stream.Write(new byte[] { 0x04, (byte)(offset + n == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, packet++, 0 });
                stream.Write(data, offset, n);
                offset += n;
            } while (offset < data.Length);
        }

        void Login()
        {
            // The login reply reports only the collation. SQL Server's login reply also carries
            // ENVCHANGE tokens for the database, language and packet size, and the client gets
            // none of these here.
            EnvChange(7, Collation, None);
            byte[] name = Encoding.Unicode.GetBytes("SQL Server stand-in");
            U8(0xAD);
            U16(10 + name.Length);
            U8(1);
            Bytes(new byte[] { 0x74, 0, 0, 0x04 });   // TDS 7.4
            U8(name.Length / 2);
            Bytes(name);
            Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            Done(0xFD, 0, 0);
        }

        /// <summary>Begin, commit and rollback, nested as SQL Server's @@trancount nests them.</summary>
        void TransactionManager(int request)
        {
            if (request == 5)
            {
                // Only the request type is read. The isolation level and transaction name that
                // follow it in the request are ignored here, whereas SQL Server applies the
                // isolation level.
                if (tranCount++ == 0)
                {
                    Execute("BEGIN");
                    EnvChange(8, BitConverter.GetBytes(++tranId), None);
                }
            }
            else if (request == 7 || request == 8)
            {
                if (tranCount == 0)
                    throw new InvalidOperationException("The " + (request == 7 ? "COMMIT" : "ROLLBACK") + " TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                tranCount = request == 7 ? tranCount - 1 : 0;
                if (tranCount == 0)
                {
                    Execute(request == 7 ? "COMMIT" : "ROLLBACK");
                    EnvChange(request + 2, None, None);
                }
            }
            else
                throw new NotSupportedException("transaction-manager request " + request);
            Done(0xFD, 0, 0);
        }

        /// <summary>RPC sp_executesql: the statement, the declarations, then the parameters' values.</summary>
        void ExecuteSql(Reader request)
        {
            if (request.U16() != 0xFFFF || request.U16() != 10)
                throw new NotSupportedException("only sp_executesql is served");
            request.U16();
            string sql = null;
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            for (int i = 0; request.Left > 0; i++)
            {
                string name = request.BVarChar();
                request.U8();
                object value = ReadValue(request, ReadType(request));
                // Slot 1, the parameter declarations, is read and then dropped, so each value
                // keeps the type it arrived with. SQL Server converts each value to its declared
                // type.
                if (i == 0)
                    sql = (string)value;
                else if (i > 1)
                    parameters.Add(new KeyValuePair<string, object>(name, value ?? DBNull.Value));
            }
            Batch(sql, parameters);
            // Only DONEPROC ends the RPC reply. SQL Server also sends a RETURNSTATUS token with
            // the procedure's return value ahead of it.
            Done(0xFE, 0, 0);
        }

        /// <summary>Runs each statement of a batch; within an RPC (parameters given) their DONE tokens are DONEINPROC.</summary>
        void Batch(string sql, List<KeyValuePair<string, object>> parameters)
        {
            long start = output.Length;
            foreach (string part in Regex.Split(sql, @";|(?=\bset\s+fmtonly\b)", Options))
            {
                string statement = part.Trim();
                Match fmt = Regex.Match(statement, @"^set\s+fmtonly\s+(on|off)\b", Options);
                if (fmt.Success)
                {
                    fmtOnly = fmt.Groups[1].Value.ToLowerInvariant() == "on";
                    statement = statement.Substring(fmt.Length).Trim();
                }
                if (statement != "")
                    Statement(statement, parameters, parameters == null ? 0xFD : 0xFF);
            }
            if (parameters != null)
                return;
            if (output.Length == start)
                Done(0xFD, 0, 0);
            else
                output.GetBuffer()[output.Length - 12] &= unchecked((byte)~More);   // the last DONE ends the reply
        }

        void Statement(string sql, List<KeyValuePair<string, object>> parameters, int doneToken)
        {
            Match bulk = Regex.Match(sql, @"^insert\s+bulk\s+(\S+)", Options);
            if (bulk.Success)
            {
                bulkTable = bulk.Groups[1].Value;
                Done(doneToken, More, 0);
                return;
            }
            // This answer gives a null collation for every column, where SQL Server reports each
            // character column's collation. Apart from the TOP and @@trancount rewrites below, all
            // other T-SQL goes to SQLite unchanged, so it fails wherever SQLite's dialect differs.
            sql = Regex.Replace(sql, @"^exec\s+\S*sp_tablecollations_\d+\s+N'(.*)'$", m =>
                "select cid + 1 as colid, name, null as tds_collation, null as collation_name from pragma_table_info('"
                + m.Groups[1].Value.Split('.').Last().Trim('[', ']').Replace("'", "''") + "')", Options);
            sql = Regex.Replace(sql, "@@trancount", tranCount.ToString(Invariant), Options);
            sql = Regex.Replace(sql, @"^select\s+top\s+(\d+)\s+(.*)$", "select $2 limit $1", Options);
            using (SqliteCommand command = new SqliteCommand(sql, db))
            {
                foreach (KeyValuePair<string, object> parameter in parameters ?? Enumerable.Empty<KeyValuePair<string, object>>())
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (reader.FieldCount == 0)
                    {
                        Done(doneToken, More | Count, reader.RecordsAffected);
                        return;
                    }
                    string[] declared = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetDataTypeName(i).ToLowerInvariant()).ToArray();
                    List<object[]> rows = new List<object[]>();
                    while (!fmtOnly && reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    U8(0x81);
                    U16(reader.FieldCount);
                    byte[] types = new byte[reader.FieldCount];
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        object sample = rows.Select(row => row[i]).FirstOrDefault(v => v != DBNull.Value);
                        types[i] = declared[i].Contains("int") ? Int
                            : declared[i].Contains("float") || declared[i].Contains("real") ? Float
                            : declared[i].Contains("date") ? DateTime8
                            : declared[i].Contains("char") || declared[i].Contains("text") ? NVarChar
                            : sample is long ? Int : sample is double ? Float : NVarChar;
                        U32(0);
                        U16(1);   // nullable
                        U8(types[i]);
                        if (types[i] == NVarChar)
                        {
                            U16(8000);   // nvarchar(4000): SQLite keeps no declared width
                            Bytes(Collation);
                        }
                        else
                            U8(types[i] == Int ? 4 : 8);
                        BVarChar(reader.GetName(i));
                    }
                    foreach (object[] row in rows)
                    {
                        U8(0xD1);
                        for (int i = 0; i < row.Length; i++)
                            WriteValue(types[i], row[i]);
                    }
                    Done(doneToken, More | Count, rows.Count);
                }
            }
        }

        /// <summary>SqlBulkCopy's rows for the table of the last INSERT BULK: COLMETADATA, then ROW tokens, then DONE.</summary>
        void BulkLoad(Reader request)
        {
            if (request.U8() != 0x81)
                throw new NotSupportedException("a bulk load starts with COLMETADATA");
            int count = request.U16();
            byte[] types = new byte[count];
            string[] names = new string[count];
            for (int i = 0; i < count; i++)
            {
                request.Skip(6);   // user type, flags
                types[i] = ReadType(request);
                names[i] = request.BVarChar();
            }
            long rows = 0;
            string sql = "insert into " + bulkTable + " ([" + string.Join("], [", names) + "]) values ("
                + string.Join(", ", names.Select((name, i) => "@p" + i)) + ")";
            bulkTable = null;
            using (SqliteCommand command = new SqliteCommand(sql, db))
                for (; request.U8() == 0xD1; rows++)
                {
                    command.Parameters.Clear();
                    for (int i = 0; i < count; i++)
                        command.Parameters.AddWithValue("@p" + i, ReadValue(request, types[i]) ?? DBNull.Value);
                    command.ExecuteNonQuery();
                }
            Done(0xFD, Count, rows);
        }

        static byte ReadType(Reader request)
        {
            byte type = (byte)request.U8();
            if (type == NVarChar)
                request.Skip(7);   // maximum length, collation
            else if (type == Int || type == Float || type == DateTime8)
                request.U8();
            else
                throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
            return type;
        }

        static object ReadValue(Reader request, byte type)
        {
            if (type == NVarChar)
            {
                int bytes = request.U16();
                return bytes == 0xFFFF ? null : request.Text(bytes);
            }
            int length = request.U8();
            if (length == 0)
                return null;
            if (type == Int)
                return request.Int(length);
            if (type == Float)
                return BitConverter.Int64BitsToDouble(request.Int(8));
            long days = request.Int(4);
            return Epoch.AddDays(days).AddTicks(request.Int(4) * 100000 / 3);
        }

        void WriteValue(byte type, object value)
        {
            if (value == DBNull.Value)
            {
                if (type == NVarChar)
                    U16(0xFFFF);
                else
                    U8(0);
            }
            else if (type == Int)
            {
                U8(4);
                U32(Convert.ToInt64(value, Invariant));
            }
            else if (type == Float)
            {
                U8(8);
                U64(BitConverter.DoubleToInt64Bits(Convert.ToDouble(value, Invariant)));
            }
            else if (type == DateTime8)
            {
                DateTime time = Convert.ToDateTime(value, Invariant);
                U8(8);
                U32((time.Date - Epoch).Days);
                U32(time.TimeOfDay.Ticks * 3 / 100000);
            }
            else
            {
                byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, Invariant));
                U16(text.Length);
                Bytes(text);
            }
        }

        void Execute(string sql)
        {
            using (SqliteCommand command = new SqliteCommand(sql, db))
                command.ExecuteNonQuery();
        }

        void EnvChange(int type, byte[] newValue, byte[] oldValue)
        {
            U8(0xE3);
            U16(3 + newValue.Length + oldValue.Length);
            U8(type);
            U8(newValue.Length);
            Bytes(newValue);
            U8(oldValue.Length);
            Bytes(oldValue);
        }

        void Done(int token, int status, long count)
        {
            U8(token);
            U16(status);
            U16(0);
            U64(count);
        }

        void Error(string message)
        {
            U8(0xAA);
            U16(14 + 2 * message.Length);
            U32(50000);   // number
            U8(1);        // state
            U8(16);       // class
            U16(message.Length);
            Bytes(Encoding.Unicode.GetBytes(message));
            U8(0);        // server
            U8(0);        // procedure
            U32(1);       // line
        }

        void U8(int value) => output.WriteByte((byte)value);
        void U16(int value) { U8(value); U8(value >> 8); }
        void U32(long value) { U16((int)value); U16((int)(value >> 16)); }
        void U64(long value) { U32(value); U32(value >> 32); }
        void Bytes(byte[] bytes) => output.Write(bytes, 0, bytes.Length);
        void BVarChar(string text) { U8(text.Length); Bytes(Encoding.Unicode.GetBytes(text)); }
    }

    /// <summary>Little-endian reading of a request's body.</summary>
    class Reader
    {
        readonly byte[] data;
        int position;

        public Reader(byte[] data) { this.data = data; }

        public int Left => data.Length - position;
        public void Skip(int bytes) => position += bytes;
        public void SkipHeaders() => position += BitConverter.ToInt32(data, position);
        public int U8() => data[position++];
        public int U16() => (int)(Int(2) & 0xFFFF);
        public string BVarChar() => Text(2 * U8());

        /// <summary>A signed integer of 1, 2, 4 or 8 bytes.</summary>
        public long Int(int bytes)
        {
            long value = 0;
            for (int i = bytes - 1; i >= 0; i--)
                value = (value << 8) | data[position + i];
            position += bytes;
            return bytes == 8 ? value : value << (64 - 8 * bytes) >> (64 - 8 * bytes);
        }

        public string Text(int bytes)
        {
            string text = Encoding.Unicode.GetString(data, position, bytes);
            position += bytes;
            return text;
        }
    }
}
