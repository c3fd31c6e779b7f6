// Stand-in for SQL Server, for tests and tries only (no SQL Server can be had here). It listens on 127.0.0.1,
// speaks the part of the TDS protocol that System.Data.SqlClient uses for the settings providers (login, batches,
// sp_executesql with string parameters, SqlBulkCopy, transactions) and hands the SQL on to one in-memory SQLite database.
// Start: dotnet run --project stubs/SqlServerStandIn -- PORT [SCHEMA.sql]
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace Cannoli.Stubs
{
    public static class SqlServerStandIn
    {
        private const string Collation = "SQL_Latin1_General_CP1_CI_AS";
        // The TDS form of that collation (LCID 0x0409, sort id 0x34), sent with every NVARCHAR
        private static readonly byte[] _collationBytes = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static SqliteConnection _database;

        public static void Main(string[] i_Args)
        {
            int port = Start(int.Parse(i_Args[0]), i_Args.Length > 1 ? i_Args[1] : null);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1,{0}", port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Opens the in-memory database (running the schema file if given) and listens; returns the port (0 picks a free one)
        /// </summary>
        public static int Start(int i_Port, string i_SchemaFile)
        {
            _database = new SqliteConnection("Data Source=:memory:");
            _database.Open();
            _database.CreateCollation(Collation, (string i_X, string i_Y) => string.Compare(i_X, i_Y, StringComparison.OrdinalIgnoreCase));
            _database.CreateFunction("collation_of", (string i_Table, string i_Column) => ColumnMetadata(i_Table, i_Column, true));
            if (i_SchemaFile != null)
            {
                using (SqliteCommand command = new SqliteCommand(File.ReadAllText(i_SchemaFile), _database))
                {
                    command.ExecuteNonQuery();
                }
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, i_Port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static void Serve(TcpClient i_Client)
        {
            try
            {
                using (NetworkStream stream = i_Client.GetStream())
                {
                    string bulkTable = null;
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter writer = new BinaryWriter(reply);
                        byte doneToken = type == 0x03 ? (byte)0xFE : (byte)0xFD;
                        try
                        {
                            switch (type)
                            {
                                case 0x12: // PRELOGIN: version 15.0, encryption not supported, no instance, no MARS
                                    writer.Write(new byte[] { 0x00, 0x00, 0x15, 0x00, 0x06, 0x01, 0x00, 0x1B, 0x00, 0x01, 0x02, 0x00, 0x1C, 0x00, 0x01, 0x04, 0x00, 0x1D, 0x00, 0x01, 0xFF, 0x0F, 0x00, 0x00, 0x00, 0x00, 0x00, 0x02, 0x00, 0x00 });
                                    break;
                                case 0x10: // LOGIN7: the collation (ENVCHANGE 7), LOGINACK for TDS 7.4, DONE
                                    // The LOGIN7 message itself is never read, so any user name
                                    // and password is accepted, unlike SQL Server, which checks
                                    // them before answering.
                                    writer.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05 });
                                    writer.Write(_collationBytes);
                                    writer.Write(new byte[] { 0x00, 0xAD, 0x0A, 0x00, 0x01, 0x74, 0x00, 0x00, 0x04, 0x00, 0x0F, 0x00, 0x00, 0x00 });
                                    WriteDone(writer, 0xFD, 0, 0);
                                    break;
                                case 0x01: // SQL batch, after its ALL_HEADERS
                                    int headers = BitConverter.ToInt32(message, 0);
                                    string sql = Encoding.Unicode.GetString(message, headers, message.Length - headers);
                                    Match bulk = Regex.Match(sql, @"^\s*insert bulk (\S+)", RegexOptions.IgnoreCase);
                                    if (bulk.Success)
                                    {
                                        bulkTable = bulk.Groups[1].Value;
                                        WriteDone(writer, 0xFD, 0, 0);
                                    }
                                    else Execute(writer, sql, new Dictionary<string, string>(), doneToken);
                                    break;
                                case 0x03: // RPC: sp_executesql
                                    ExecuteRpc(writer, message, doneToken);
                                    break;
                                case 0x07: // bulk load data that follows "insert bulk"
                                    BulkInsert(writer, message, bulkTable);
                                    break;
                                case 0x06: // attention: the client gave up the request it was sending
                                    WriteDone(writer, 0xFD, 0x20, 0);
                                    break;
                                case 0x0E: // transaction manager request
                                    Transaction(writer, message);
                                    break;
                                default:
                                    throw new NotSupportedException(String.Format("TDS message type ({0}) not supported by the stand-in", type));
                            }
                        }
                        catch (Exception exception)
                        {
                            reply.SetLength(0);
                            WriteError(writer, exception.Message);
                            WriteDone(writer, doneToken, 0x02, 0);
                        }
                        Send(stream, reply.ToArray());
                    }
                }
            }
            catch (IOException)
            {
                // the client went away
            }
        }

        #region Requests

        private static void ExecuteRpc(BinaryWriter i_Writer, byte[] i_Message, byte i_DoneToken)
        {
            int position = BitConverter.ToInt32(i_Message, 0);
            if (BitConverter.ToUInt16(i_Message, position) != 0xFFFF || BitConverter.ToUInt16(i_Message, position + 2) != 10)
                throw new NotSupportedException("Only sp_executesql is supported by the stand-in");
            position += 6;
            List<string> values = new List<string>();
            Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            while (position < i_Message.Length)
            {
                string name = Encoding.Unicode.GetString(i_Message, position + 1, i_Message[position] * 2);
                position += 1 + name.Length * 2 + 1;
                if (i_Message[position] != 0xE7) throw new NotSupportedException("Only NVARCHAR parameters are supported by the stand-in");
                position += 8;
                string value = ReadNVarChar(i_Message, ref position);
                // statement and declarations first, then the parameters by name
                if (values.Count < 2) values.Add(value);
                else parameters[name] = value;
            }
            Execute(i_Writer, values[0], parameters, i_DoneToken);
        }

        private static void Execute(BinaryWriter i_Writer, string i_Sql, Dictionary<string, string> i_Parameters, byte i_DoneToken)
        {
            // @@trancount always reads 0, even inside a transaction begun through Transaction,
            // unlike SQL Server, which reports how many transactions are open.
            string sql = Regex.Replace(i_Sql, "@@trancount", "0", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, "SET FMTONLY ON (.*?) SET FMTONLY OFF", "$1 LIMIT 0;", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            sql = Regex.Replace(sql, @"exec \.\.sp_tablecollations_100 N'[^']*?(\w+)\]?'", "SELECT cid, name, NULL, collation_of('$1', name) FROM pragma_table_info('$1')", RegexOptions.IgnoreCase);
            lock (_database)
            {
                using (SqliteCommand command = new SqliteCommand(sql, _database))
                {
                    foreach (Match match in Regex.Matches(sql, @"@\w+"))
                    {
                        if (!command.Parameters.Contains(match.Value)) command.Parameters.AddWithValue(match.Value, (object)i_Parameters[match.Value] ?? DBNull.Value);
                    }
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0) WriteResult(i_Writer, reader);
                        } while (reader.NextResult());
                        WriteDone(i_Writer, i_DoneToken, (ushort)(reader.RecordsAffected < 0 ? 0 : 0x10), Math.Max(reader.RecordsAffected, 0));
                    }
                }
            }
        }

        private static void BulkInsert(BinaryWriter i_Writer, byte[] i_Message, string i_Table)
        {
            // COLMETADATA: per column user type, flags, NVARCHAR type info, name
            int position = 3;
            List<string> columns = new List<string>();
            for (int i = 0; i < BitConverter.ToUInt16(i_Message, 1); i++)
            {
                if (i_Message[position + 6] != 0xE7) throw new NotSupportedException("Only NVARCHAR columns are supported by the stand-in");
                position += 14;
                columns.Add(Encoding.Unicode.GetString(i_Message, position + 1, i_Message[position] * 2));
                position += 1 + columns[i].Length * 2;
            }
            string insert = String.Format("INSERT INTO {0} ({1}) VALUES (@{2})", i_Table, String.Join(", ", columns), String.Join(", @", columns));
            int rows = 0;
            lock (_database)
            {
                for (; i_Message[position] == 0xD1; rows++)
                {
                    position++;
                    using (SqliteCommand command = new SqliteCommand(insert, _database))
                    {
                        foreach (string column in columns)
                        {
                            command.Parameters.AddWithValue("@" + column, (object)ReadNVarChar(i_Message, ref position) ?? DBNull.Value);
                        }
                        command.ExecuteNonQuery();
                    }
                }
            }
            WriteDone(i_Writer, 0xFD, 0x10, rows);
        }

        private static void Transaction(BinaryWriter i_Writer, byte[] i_Message)
        {
            // begin, commit or roll back, on the one database that all connections share; ENVCHANGE 8 hands the client a transaction descriptor, 9 and 10 end it
            ushort request = BitConverter.ToUInt16(i_Message, BitConverter.ToInt32(i_Message, 0));
            if (request < 5 || request > 8 || request == 6) throw new NotSupportedException(String.Format("Transaction request ({0}) not supported by the stand-in", request));
            i_Writer.Write((byte)0xE3);
            if (request == 5)
            {
                i_Writer.Write(new byte[] { 0x0B, 0x00, 0x08, 0x08 });
                // The transaction descriptor is always 1, for every connection and every
                // transaction, unlike SQL Server, which hands out a distinct descriptor for each
                // transaction.
                i_Writer.Write(1L);
                i_Writer.Write((byte)0x00);
            }
            else i_Writer.Write(new byte[] { 0x03, 0x00, (byte)(request == 7 ? 0x09 : 0x0A), 0x00, 0x00 });
            Execute(i_Writer, request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK", new Dictionary<string, string>(), 0xFD);
        }

        private static string ReadNVarChar(byte[] i_Message, ref int i_Position)
        {
            int length = BitConverter.ToUInt16(i_Message, i_Position);
            i_Position += 2;
            if (length == 0xFFFF) return null;
            i_Position += length;
            return Encoding.Unicode.GetString(i_Message, i_Position - length, length);
        }

        private static string ColumnMetadata(string i_Table, string i_Column, bool i_Collation)
        {
            string declaredType;
            string collation;
            int notNull;
            int primaryKey;
            int autoIncrement;
            raw.sqlite3_table_column_metadata(_database.Handle, null, i_Table, i_Column, out declaredType, out collation, out notNull, out primaryKey, out autoIncrement);
            return i_Collation ? collation : declaredType;
        }

        #endregion

        #region Replies

        private static void WriteResult(BinaryWriter i_Writer, SqliteDataReader i_Reader)
        {
            // COLMETADATA: INT for SQLite's integers, else NVARCHAR of the declared length
            DataTable schema = i_Reader.GetSchemaTable();
            int[] lengths = new int[i_Reader.FieldCount]; // 0 marks an INT column
            i_Writer.Write((byte)0x81);
            i_Writer.Write((ushort)lengths.Length);
            for (int i = 0; i < lengths.Length; i++)
            {
                string table = schema.Rows[i]["BaseTableName"] as string;
                string declaredType = (String.IsNullOrEmpty(table) ? null : ColumnMetadata(table, (string)schema.Rows[i]["BaseColumnName"], false)) ?? i_Reader.GetDataTypeName(i);
                Match length = Regex.Match(declaredType, @"\((\d+)\)");
                i_Writer.Write(0);
                i_Writer.Write((ushort)0x0001);
                if (declaredType.ToUpperInvariant().Contains("INT"))
                {
                    i_Writer.Write(new byte[] { 0x26, 0x04 });
                }
                else
                {
                    lengths[i] = length.Success ? int.Parse(length.Groups[1].Value) * 2 : 8000;
                    i_Writer.Write((byte)0xE7);
                    i_Writer.Write((ushort)lengths[i]);
                    i_Writer.Write(_collationBytes);
                }
                WriteBVarChar(i_Writer, i_Reader.GetName(i));
            }
            int rows = 0;
            for (; i_Reader.Read(); rows++)
            {
                i_Writer.Write((byte)0xD1);
                for (int i = 0; i < lengths.Length; i++)
                {
                    if (i_Reader.IsDBNull(i)) i_Writer.Write(lengths[i] == 0 ? new byte[] { 0x00 } : new byte[] { 0xFF, 0xFF });
                    else if (lengths[i] == 0)
                    {
                        i_Writer.Write((byte)0x04);
                        i_Writer.Write(Convert.ToInt32(i_Reader.GetValue(i)));
                    }
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(i_Reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture));
                        i_Writer.Write((ushort)text.Length);
                        i_Writer.Write(text);
                    }
                }
            }
            WriteDone(i_Writer, 0xFD, 0x11, rows);
        }

        private static void WriteError(BinaryWriter i_Writer, string i_Message)
        {
            byte[] text = Encoding.Unicode.GetBytes(i_Message);
            i_Writer.Write((byte)0xAA);
            i_Writer.Write((ushort)(14 + text.Length));
            // Every error carries the same fixed number, state and class, with only the SQLite
            // exception's text changing, unlike SQL Server, which sends the number and severity of
            // the actual error.
            i_Writer.Write(50000);
            i_Writer.Write((byte)1);
            i_Writer.Write((byte)16);
            i_Writer.Write((ushort)i_Message.Length);
            i_Writer.Write(text);
            i_Writer.Write((ushort)0);
            i_Writer.Write(0);
        }

        private static void WriteDone(BinaryWriter i_Writer, byte i_Token, ushort i_Status, long i_Rows)
        {
            i_Writer.Write(i_Token);
            i_Writer.Write(i_Status);
            i_Writer.Write((ushort)0);
            i_Writer.Write(i_Rows);
        }

        private static void WriteBVarChar(BinaryWriter i_Writer, string i_Text)
        {
            i_Writer.Write((byte)i_Text.Length);
            i_Writer.Write(Encoding.Unicode.GetBytes(i_Text));
        }

        #endregion

        #region Packets

        private static byte[] ReadMessage(Stream i_Stream, out byte i_Type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            i_Type = 0;
            do
            {
                if (i_Stream.ReadAtLeast(header, 8, false) < 8) return null;
                i_Type = header[0];
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                i_Stream.ReadExactly(payload);
                message.Write(payload);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static void Send(Stream i_Stream, byte[] i_Reply)
        {
            // tabular result packets of at most 4096 bytes, the last one marked end of message
            const int size = 4096 - 8;
            byte packetId = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(size, i_Reply.Length - offset);
                bool last = offset + length == i_Reply.Length;
                i_Stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0x00, 0x00, packetId++, 0x00 });
                i_Stream.Write(i_Reply, offset, length);
                offset += length;
            } while (offset < i_Reply.Length);
        }

        #endregion
    }
}
