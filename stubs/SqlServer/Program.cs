// Stand-in for SQL Server, for trying and testing FromMySQL where no SQL Server can be had.
// It speaks the part of TDS that System.Data.SqlClient needs for the program's calls (pre-login without
// encryption, login, SQL batches answered with a result set, a row count or an error) on 127.0.0.1,
// and runs each batch on SQLite, turning into SQLite's only the T-SQL that NC.sql and the program use.
// Usage: SqlServer <port> <database file> [schema file]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    class Program
    {
        static SqliteConnection db;
        static Dictionary<string, string> procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            bool fresh = !File.Exists(args[1]);
            db = new SqliteConnection("Data Source=" + args[1]);
            db.Open();
            if (args.Length > 2)
                LoadSchema(File.ReadAllText(args[2]), fresh);

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + port + ", database " + args[1]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        // Runs the schema's batches on a new database file; its procedures are kept in memory at every start.
        static void LoadSchema(string schema, bool fresh)
        {
            foreach (string batch in Regex.Split(schema, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                Match proc = Regex.Match(batch, @"CREATE\s+PROC(?:EDURE)?\s+(\w+)\s+AS\s+(.*)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (proc.Success)
                    procedures[proc.Groups[1].Value] = ToSqlite(proc.Groups[2].Value);
                else if (fresh && batch.Trim() != "")
                    Execute(ToSqlite(batch), null);
            }
        }

        static string ToSqlite(string sql)
        {
            sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase);
            // without a new value, RESEED raises the current identity to the largest id that the table holds
            return Regex.Replace(sql, @"DBCC\s+CHECKIDENT\s*\(\s*'(\w+)'\s*,\s*RESEED\s*\)",
                "UPDATE sqlite_sequence SET seq = max(seq, (SELECT coalesce(max(id), 0) FROM $1)) WHERE name = '$1'", RegexOptions.IgnoreCase);
        }

        // Runs one batch, or the procedure that it names, and writes its answer tokens to output (when not null).
        static void Execute(string sql, MemoryStream output)
        {
            // A procedure runs only when the whole batch is exactly its bare name; EXEC,
            // parameters or other statements in the same batch are not recognized, unlike SQL
            // Server.
            if (procedures.ContainsKey(sql.Trim()))
                sql = procedures[sql.Trim()];
            lock (db)
            {
                using (SqliteCommand cmd = new SqliteCommand(sql, db))
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    if (output == null)
                        return;
                    if (reader.FieldCount == 0)
                    {
                        WriteDone(output, 0x0010, Math.Max(reader.RecordsAffected, 0));
                        return;
                    }
                    output.WriteByte(0x81);
                    WriteShort(output, reader.FieldCount);
                    // Every column is described with one and the same text type, and each value is
                    // sent as UTF-16 text of its invariant-culture string, so clients get strings
                    // where SQL Server would send the column's own type.
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        WriteInt(output, 0);
                        WriteShort(output, 0x0001);
                        output.WriteByte(0xE7);
                        WriteShort(output, 0xFFFF);
                        output.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
                        WriteBVarChar(output, reader.GetName(i));
                    }
                    long rows = 0;
                    while (reader.Read())
                    {
                        output.WriteByte(0xD1);
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            if (reader.IsDBNull(i))
                            {
                                output.Write(BitConverter.GetBytes(ulong.MaxValue));
                                continue;
                            }
                            byte[] value = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                            output.Write(BitConverter.GetBytes((long)value.Length));
                            if (value.Length > 0)
                            {
                                WriteInt(output, value.Length);
                                output.Write(value);
                            }
                            WriteInt(output, 0);
                        }
                        rows++;
                    }
                    WriteDone(output, 0x0010, rows);
                }
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            {
                client.NoDelay = true;
                NetworkStream stream = client.GetStream();
                while (true)
                {
                    byte type;
                    byte[] message = ReadMessage(stream, out type);
                    if (message == null)
                        return;
                    MemoryStream answer = new MemoryStream();
                    if (type == 0x12)
                        WritePreLogin(answer);
                    else if (type == 0x10)
                        WriteLogin(answer);
                    else if (type == 0x01)
                    {
                        int headers = BitConverter.ToInt32(message, 0);
                        string sql = Encoding.Unicode.GetString(message, headers, message.Length - headers);
                        MemoryStream result = new MemoryStream();
                        try
                        {
                            Execute(sql, result);
                            answer = result;
                        }
                        catch (SqliteException ex)
                        {
                            // Every failure goes back with error number 50000 and severity 16,
                            // whereas SQL Server gives each kind of error its own number. Only
                            // SQLite's unique-constraint failures get a "Cannot insert duplicate
                            // key" prefix like SQL Server's message.
                            string text = ex.SqliteErrorCode == 19 && ex.Message.Contains("UNIQUE")
                                ? "Cannot insert duplicate key. " + ex.Message
                                : ex.Message;
                            Console.WriteLine("! " + text);
                            WriteError(answer, text);
                        }
                    }
                    else
                        continue;
                    Send(stream, answer.ToArray());
                }
            }
        }

        static byte[] ReadMessage(NetworkStream stream, out byte type)
        {
            type = 0;
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (!ReadFully(stream, header, 8))
                    return null;
                type = header[0];
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, payload, payload.Length))
                    return null;
                message.Write(payload);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        static bool ReadFully(NetworkStream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n;
                try
                {
                    n = stream.Read(buffer, read, count - read);
                }
                catch (IOException)
                {
                    return false;
                }
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }

        static void Send(NetworkStream stream, byte[] payload)
        {
            int offset = 0;
            byte id = 1;
            do
            {
                int size = Math.Min(4096 - 8, payload.Length - offset);
                bool last = offset + size == payload.Length;
                byte[] packet = new byte[size + 8];
                new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, id++, 0 }.CopyTo(packet, 0);
                Array.Copy(payload, offset, packet, 8, size);
                stream.Write(packet);
                offset += size;
            }
            while (offset < payload.Length);
        }

        static void WritePreLogin(MemoryStream output)
        {
            output.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF });
            output.Write(new byte[] { 15, 0, 0x07, 0xD0, 0, 0 });
            output.WriteByte(0x02);
        }

        /// <summary>
        /// Any login is accepted without checking the user, password or database named in the
        /// request, whereas SQL Server rejects a failed login with an error.
        /// </summary>
        static void WriteLogin(MemoryStream output)
        {
            string program = "SqlServer stand-in";
            output.WriteByte(0xAD);
            WriteShort(output, 1 + 4 + 1 + program.Length * 2 + 4);
            output.WriteByte(1);
            output.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(output, program);
            output.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            WriteDone(output, 0, 0);
        }

        static void WriteError(MemoryStream output, string message)
        {
            MemoryStream token = new MemoryStream();
            WriteInt(token, 50000);
            token.WriteByte(1);
            token.WriteByte(16);
            WriteShort(token, message.Length);
            token.Write(Encoding.Unicode.GetBytes(message));
            WriteBVarChar(token, "stand-in");
            WriteBVarChar(token, "");
            WriteInt(token, 1);
            output.WriteByte(0xAA);
            WriteShort(output, (int)token.Length);
            token.WriteTo(output);
            WriteDone(output, 0x0002, 0);
        }

        static void WriteDone(MemoryStream output, int status, long rows)
        {
            output.WriteByte(0xFD);
            WriteShort(output, status);
            WriteShort(output, 0);
            output.Write(BitConverter.GetBytes(rows));
        }

        static void WriteBVarChar(MemoryStream output, string text)
        {
            output.WriteByte((byte)text.Length);
            output.Write(Encoding.Unicode.GetBytes(text));
        }

        static void WriteShort(MemoryStream output, int value)
        {
            output.Write(BitConverter.GetBytes((ushort)value));
        }

        static void WriteInt(MemoryStream output, int value)
        {
            output.Write(BitConverter.GetBytes(value));
        }
    }
}
