// Stand-in for SQL Server, for machines that cannot have it. It listens on 127.0.0.1:1433, speaks
// the part of TDS that StatUtil's ExecuteSQL, GetDataTable and ExecuteLog use, and runs every
// statement on one in-memory SQLite database that all connections share. Only isnull(,
// identity(n,m) and with(nolock) are rewritten; all other T-SQL goes to SQLite as it is.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public static class Program
    {
        private static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static SqliteConnection db;

        public static void Main(string[] args)
        {
            Start(args.Length > 0 ? args[0] : null);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:1433");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Opens the database, runs the optional script and accepts clients on background threads.
        /// </summary>
        public static void Start(string script)
        {
            // The database lives only in memory, so every table and row is lost when the process
            // exits, unlike SQL Server, which keeps its databases on disk.
            db = new SqliteConnection("Data Source=:memory:");
            db.Open();
            if (script != null)
            {
                using (SqliteCommand cmd = db.CreateCommand())
                {
                    cmd.CommandText = Rewrite(File.ReadAllText(script));
                    cmd.ExecuteNonQuery();
                }
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private static string Rewrite(string sql)
        {
            sql = Regex.Replace(sql, @"\bisnull\s*\(", "ifnull(", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bidentity\s*\(\s*\d+\s*,\s*\d+\s*\)", "", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\bwith\s*\(\s*nolock\s*\)", "", RegexOptions.IgnoreCase);
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                client.NoDelay = true;
                byte[] header = new byte[8];
                while (true)
                {
                    // A message may span packets; the last one has status bit 0x01.
                    MemoryStream message = new MemoryStream();
                    do
                    {
                        if (!ReadFull(stream, header, 8))
                            return;
                        byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                        if (!ReadFull(stream, data, data.Length))
                            return;
                        message.Write(data, 0, data.Length);
                    } while ((header[1] & 0x01) == 0);
                    Send(stream, Answer(header[0], new BinaryReader(new MemoryStream(message.ToArray()), Encoding.Unicode)));
                }
            }
        }

        private static bool ReadFull(Stream stream, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                    return false;
            }
            return true;
        }

        private static void Send(Stream stream, byte[] tokens)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int count = Math.Min(4088, tokens.Length - offset);
                bool last = offset + count == tokens.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((count + 8) >> 8), (byte)(count + 8), 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(tokens, offset, count);
                offset += count;
            } while (offset < tokens.Length);
        }

        private static byte[] Answer(byte type, BinaryReader request)
        {
            MemoryStream answer = new MemoryStream();
            BinaryWriter w = new BinaryWriter(answer, Encoding.Unicode);
            if (type == 0x12)
            {
                // PRELOGIN: VERSION at offset 11, ENCRYPTION at 17 = 0x02, not supported.
                w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 10, 0, 0, 0, 0, 0, 0x02 });
            }
            else if (type == 0x10)
            {
                // Every login gets a success reply: the login packet, with its user name and
                // password, is never read, whereas SQL Server checks the credentials and refuses
                // bad ones.
                w.Write((byte)0xE3);
                w.Write((short)8);
                w.Write(new byte[] { 7, 5 });
                w.Write(collation);
                w.Write((byte)0);
                string name = "SQL Server stand-in";
                w.Write((byte)0xAD);
                w.Write((short)(10 + name.Length * 2));
                w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)name.Length });
                w.Write(name.ToCharArray());
                w.Write(new byte[] { 10, 0, 0, 0 });
                Done(w, 0xFD, 0, 0);
            }
            else if (type == 0x01 || type == 0x03)
            {
                bool rpc = type == 0x03;
                byte done = (byte)(rpc ? 0xFE : 0xFD);
                try
                {
                    request.ReadBytes(request.ReadInt32() - 4);
                    lock (db)
                    using (SqliteCommand cmd = db.CreateCommand())
                    {
                        if (rpc)
                        {
                            // FFFF, proc id (sp_executesql), option flags; then statement,
                            // declarations and the values, which bind by name.
                            request.ReadBytes(6);
                            for (int i = 0; request.BaseStream.Position < request.BaseStream.Length; i++)
                            {
                                string name = new string(request.ReadChars(request.ReadByte()));
                                request.ReadByte();
                                object value = ReadValue(request);
                                if (i == 0)
                                    cmd.CommandText = (string)value;
                                else if (i > 1)
                                    cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
                            }
                        }
                        else
                        {
                            cmd.CommandText = Encoding.Unicode.GetString(request.ReadBytes((int)(request.BaseStream.Length - request.BaseStream.Position)));
                        }
                        cmd.CommandText = Rewrite(cmd.CommandText);
                        int affected = Execute(cmd, w, rpc);
                        Done(w, done, (short)(affected >= 0 ? 0x10 : 0), Math.Max(affected, 0));
                    }
                }
                catch (Exception e)
                {
                    // Every failure is reported as error number 50000 with SQLite's own message
                    // text, unlike SQL Server, which reports the number and wording of the actual
                    // error.
                    w.Write((byte)0xAA);
                    w.Write((short)(14 + e.Message.Length * 2));
                    w.Write(50000);
                    w.Write(new byte[] { 1, 16 });
                    w.Write((short)e.Message.Length);
                    w.Write(e.Message.ToCharArray());
                    w.Write(new byte[] { 0, 0, 0, 0, 0, 0 });
                    Done(w, done, 0x02, 0);
                }
            }
            else
            {
                // Any other message type gets only a bare completion reply and is otherwise
                // ignored, whereas SQL Server acts on it, for example by cancelling a running
                // request when it receives an attention message.
                Done(w, 0xFD, 0, 0);
            }
            return answer.ToArray();
        }

        private static void Done(BinaryWriter w, byte token, short status, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((short)0);
            w.Write(count);
        }

        /// <summary>
        /// Reads an nvarchar parameter value: 2-byte length and data, or PLP chunks for nvarchar(max).
        /// </summary>
        private static object ReadValue(BinaryReader r)
        {
            // Only nvarchar parameters are read, and any other type fails the whole request,
            // whereas SQL Server's sp_executesql accepts parameters of every type.
            if (r.ReadByte() != 0xE7)
                throw new NotSupportedException("only nvarchar parameters are supported");
            ushort max = r.ReadUInt16();
            r.ReadBytes(5);
            if (max != 0xFFFF)
            {
                ushort length = r.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            if (r.ReadUInt64() == ulong.MaxValue)
                return null;
            MemoryStream text = new MemoryStream();
            for (int chunk; (chunk = r.ReadInt32()) != 0;)
                text.Write(r.ReadBytes(chunk), 0, chunk);
            return Encoding.Unicode.GetString(text.ToArray());
        }

        /// <summary>
        /// Writes each result set as COLMETADATA and ROW tokens and returns the rows affected. SQLite
        /// has no column types, so a column is an integer or a float where all its values are, else
        /// nvarchar(max).
        /// </summary>
        private static int Execute(SqliteCommand cmd, BinaryWriter w, bool rpc)
        {
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                do
                {
                    if (reader.FieldCount == 0)
                        continue;
                    List<object[]> rows = new List<object[]>();
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    byte[] types = new byte[reader.FieldCount];
                    w.Write((byte)0x81);
                    w.Write((short)types.Length);
                    for (int c = 0; c < types.Length; c++)
                    {
                        // Types come from the returned values, not from the declared columns. A
                        // column in a result with no rows, or holding only nulls, is therefore
                        // sent as an integer, unlike SQL Server, which reports the declared type.
                        types[c] = rows.TrueForAll(row => row[c] is long || row[c] is DBNull) ? (byte)0x26
                            : rows.TrueForAll(row => row[c] is long || row[c] is double || row[c] is DBNull) ? (byte)0x6D : (byte)0xE7;
                        w.Write(0);
                        w.Write((short)1);
                        w.Write(types[c]);
                        if (types[c] == 0xE7)
                        {
                            w.Write(ushort.MaxValue);
                            w.Write(collation);
                        }
                        else
                        {
                            w.Write((byte)8);
                        }
                        string name = reader.GetName(c);
                        name = name.Substring(0, Math.Min(name.Length, 127));
                        w.Write((byte)name.Length);
                        w.Write(name.ToCharArray());
                    }
                    foreach (object[] row in rows)
                    {
                        w.Write((byte)0xD1);
                        for (int c = 0; c < types.Length; c++)
                        {
                            object value = row[c];
                            if (types[c] == 0xE7)
                            {
                                if (value is DBNull)
                                {
                                    w.Write(ulong.MaxValue);
                                    continue;
                                }
                                byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value));
                                w.Write((long)text.Length);
                                if (text.Length > 0)
                                {
                                    w.Write(text.Length);
                                    w.Write(text);
                                }
                                w.Write(0);
                            }
                            else if (value is DBNull)
                                w.Write((byte)0);
                            else
                            {
                                w.Write((byte)8);
                                if (types[c] == 0x26)
                                    w.Write((long)value);
                                else
                                    w.Write(Convert.ToDouble(value));
                            }
                        }
                    }
                    Done(w, (byte)(rpc ? 0xFF : 0xFD), 0x11, rows.Count);
                } while (reader.NextResult());
                return reader.RecordsAffected;
            }
        }
    }
}
