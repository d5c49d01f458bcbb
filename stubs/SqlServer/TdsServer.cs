// Stand-in for SQL Server: a small TDS 7.4 server on 127.0.0.1 that the real System.Data.SqlClient connects to.
// It answers only what the token server sends (PRELOGIN, LOGIN7, transaction requests, RPC sp_executesql)
// and hands each statement on to SQLite (Microsoft.Data.Sqlite). Written from the public MS-TDS specification.
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace OAuthBussiness.Stubs.SqlServer
{
    public static class TdsServer
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static long transactionCount;

        // Arguments: port (default 1433), SQLite database file, schema that creates the file when it is new.
        public static void Main(string[] args)
        {
            int port = Start(args.Length > 0 ? int.Parse(args[0]) : 1433, args.Length > 1 ? args[1] : "unified.db", args.Length > 2 ? args[2] : "src/schema.sql");
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }

        public static int Start(int port, string databaseFile, string schemaFile)
        {
            string connectionString = new SqliteConnectionStringBuilder { DataSource = databaseFile }.ToString();
            if (!File.Exists(databaseFile))
            {
                using (SqliteConnection connection = new SqliteConnection(connectionString))
                {
                    connection.Open();
                    using SqliteCommand command = connection.CreateCommand();
                    command.CommandText = File.ReadAllText(schemaFile);
                    command.ExecuteNonQuery();
                }
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client, connectionString)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        static void Serve(TcpClient client, string connectionString)
        {
            SqliteConnection connection = new SqliteConnection(connectionString);
            SqliteTransaction transaction = null;
            byte[] descriptor = new byte[8];
            try
            {
                connection.Open();
                Stream stream = client.GetStream();
                while (true)
                {
                    byte[] request = Receive(stream, out byte type);
                    BinaryWriter reply = new BinaryWriter(new MemoryStream());
                    try
                    {
                        // Only PRELOGIN, LOGIN7, transaction requests and RPC are answered. Any
                        // other message type, such as a plain SQL batch, gets an empty reply here,
                        // whereas SQL Server runs it.
                        if (type == 0x12)
                        {
                            // PRELOGIN: VERSION and ENCRYPTION (0x02, not supported), so the client stays in plain text.
                            reply.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
                        }
                        else if (type == 0x10)
                        {
                            // The LOGIN7 request is never read, so any user name and password are
                            // accepted, unlike SQL Server, which refuses a wrong login.
                            EnvChange(reply, 7, Collation, new byte[0]);
                            byte[] name = Encoding.Unicode.GetBytes("SqlServer stand-in");
                            reply.Write((byte)0xAD);
                            reply.Write((ushort)(10 + name.Length));
                            reply.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
                            reply.Write(name);
                            reply.Write(new byte[] { 16, 0, 0, 0 });
                            Done(reply, 0, 0);
                        }
                        else if (type == 0x0E)
                        {
                            ushort kind = BitConverter.ToUInt16(request, BitConverter.ToInt32(request, 0));
                            if (kind == 5)
                            {
                                transaction = connection.BeginTransaction();
                                descriptor = BitConverter.GetBytes(Interlocked.Increment(ref transactionCount));
                                EnvChange(reply, 8, descriptor, new byte[0]);
                            }
                            else
                            {
                                // Only kind 7 commits; every other kind besides 5 rolls back here,
                                // whereas SQL Server treats other transaction requests, such as
                                // savepoints, separately.
                                if (kind == 7)
                                {
                                    transaction.Commit();
                                }
                                else
                                {
                                    transaction.Rollback();
                                }
                                transaction.Dispose();
                                transaction = null;
                                EnvChange(reply, (byte)(kind == 7 ? 9 : 10), new byte[0], descriptor);
                            }
                            Done(reply, 0, 0);
                        }
                        else if (type == 0x03)
                        {
                            Execute(reply, connection, transaction, request);
                        }
                    }
                    catch (Exception e)
                    {
                        reply = new BinaryWriter(new MemoryStream());
                        byte[] message = Encoding.Unicode.GetBytes(e.Message);
                        reply.Write((byte)0xAA);
                        reply.Write((ushort)(14 + message.Length));
                        // Every failure is reported as error 50000, severity 16, with SQLite's
                        // message, unlike SQL Server, which gives each error its own number.
                        reply.Write(50000);
                        reply.Write(new byte[] { 1, 16 });
                        reply.Write((ushort)(message.Length / 2));
                        reply.Write(message);
                        reply.Write(new byte[6]);
                        Done(reply, 0x02, 0);
                    }
                    Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                transaction?.Dispose();
                connection.Dispose();
                client.Dispose();
            }
        }

        // RPC sp_executesql: the statement, its declarations, then NVARCHAR parameters bound by name.
        static void Execute(BinaryWriter reply, SqliteConnection connection, SqliteTransaction transaction, byte[] request)
        {
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            for (int position = BitConverter.ToInt32(request, 0) + 6; position < request.Length;)
            {
                string name = Encoding.Unicode.GetString(request, position + 1, request[position] * 2);
                // Each parameter's type information is skipped as a fixed 9 bytes, so only
                // NVARCHAR parameters are read correctly; SQL Server accepts parameters of any
                // type.
                position += 1 + request[position] * 2 + 9;
                int length = BitConverter.ToUInt16(request, position);
                position += 2;
                parameters.Add(new KeyValuePair<string, string>(name, length == 0xFFFF ? null : Encoding.Unicode.GetString(request, position, length)));
                position += length == 0xFFFF ? 0 : length;
            }

            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            // Statements run as SQLite SQL, with only ISNULL( rewritten, so T-SQL syntax that
            // SQLite lacks fails here though SQL Server accepts it.
            command.CommandText = parameters[0].Value.Replace("ISNULL(", "IFNULL(");
            for (int i = 2; i < parameters.Count; i++)
            {
                command.Parameters.AddWithValue(parameters[i].Key, (object)parameters[i].Value ?? DBNull.Value);
            }

            using (SqliteDataReader reader = command.ExecuteReader())
            {
                List<object[]> rows = new List<object[]>();
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
                if (reader.FieldCount == 0)
                {
                    Done(reply, 0x10, reader.RecordsAffected);
                    return;
                }

                bool[] integer = new bool[reader.FieldCount];
                reply.Write((byte)0x81);
                reply.Write((ushort)reader.FieldCount);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // Columns come back only as bigint or nvarchar, chosen from the first row's
                    // values, and as nvarchar when there are no rows; SQL Server reports each
                    // column's declared type.
                    integer[i] = rows.Count > 0 && rows[0][i] is long;
                    reply.Write(0);
                    reply.Write((ushort)1);
                    if (integer[i])
                    {
                        reply.Write(new byte[] { 0x26, 8 });
                    }
                    else
                    {
                        reply.Write((byte)0xE7);
                        reply.Write((ushort)8000);
                        reply.Write(Collation);
                    }
                    reply.Write((byte)reader.GetName(i).Length);
                    reply.Write(Encoding.Unicode.GetBytes(reader.GetName(i)));
                }
                foreach (object[] row in rows)
                {
                    reply.Write((byte)0xD1);
                    for (int i = 0; i < row.Length; i++)
                    {
                        if (row[i] is DBNull)
                        {
                            reply.Write(integer[i] ? new byte[] { 0 } : new byte[] { 0xFF, 0xFF });
                        }
                        else if (integer[i])
                        {
                            reply.Write((byte)8);
                            reply.Write((long)row[i]);
                        }
                        else
                        {
                            byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i]));
                            reply.Write((ushort)text.Length);
                            reply.Write(text);
                        }
                    }
                }
                Done(reply, 0x10, rows.Count);
            }
        }

        static void EnvChange(BinaryWriter reply, byte type, byte[] newValue, byte[] oldValue)
        {
            reply.Write((byte)0xE3);
            reply.Write((ushort)(3 + newValue.Length + oldValue.Length));
            reply.Write(type);
            reply.Write((byte)newValue.Length);
            reply.Write(newValue);
            reply.Write((byte)oldValue.Length);
            reply.Write(oldValue);
        }

        static void Done(BinaryWriter reply, ushort status, long count)
        {
            reply.Write((byte)0xFD);
            reply.Write(status);
            reply.Write((ushort)0);
            reply.Write(count);
        }

        // A message may span packets: read until the end-of-message bit of the status byte is set.
        static byte[] Receive(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        static void Send(Stream stream, byte[] data)
        {
            for (int offset = 0; ; offset += 4088)
            {
                int length = Math.Min(4088, data.Length - offset);
                bool last = offset + length == data.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 });
                stream.Write(data, offset, length);
                if (last)
                {
                    return;
                }
            }
        }
    }
}
