// Stand-in for SQL Server, the central database: a console program `<port> <sqlite-file>` that
// listens on 127.0.0.1 only and speaks the part of TDS that System.Data.SqlClient uses for the
// library's commands (PRELOGIN without encryption, LOGIN7, SQLBatch, and RPC calls of
// sp_executesql with int, bigint and nvarchar parameters). Each statement runs with its parameters
// on the SQLite file, which reads T-SQL's [names] and @names as they are; the reply is the row
// count or the error text.
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    internal static class Program
    {
        private const int PacketSize = 4096;
        private static readonly object Gate = new object();

        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SqlServer <port> <sqlite-file>");
                return 2;
            }
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, args[1])) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client, string databaseFile)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                using (var database = new SqliteConnection("Data Source=" + databaseFile))
                {
                    database.Open();
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        if (type == 0x12) Send(stream, Prelogin());
                        else if (type == 0x10) Send(stream, Login());
                        else if (type == 0x01) Send(stream, Batch(database, message));
                        else if (type == 0x03) Send(stream, Rpc(database, message));
                        else if (type == 0x06) Send(stream, Done(0xFD, 0x20, 0));
                        else return;
                    }
                }
            }
            catch (IOException)
            {
                // The client closed the connection.
            }
        }

        /// <summary>One whole message: the payloads of its packets up to the one marked last.</summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null) return null;
                type = header[0];
                byte[] payload = ReadExactly(stream, (header[2] << 8 | header[3]) - 8);
                if (payload == null) return null;
                message.Write(payload, 0, payload.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0) return null;
                read += n;
            }
            return buffer;
        }

        /// <summary>Sends a reply (type 0x04) in packets of at most PacketSize bytes.</summary>
        private static void Send(Stream stream, byte[] reply)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, reply.Length - offset);
                bool last = offset + length == reply.Length;
                int total = length + 8;
                byte[] header = { 0x04, (byte)(last ? 0x01 : 0x00), (byte)(total >> 8), (byte)total, 0, 0, packetId++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(reply, offset, length);
                offset += length;
            } while (offset < reply.Length);
            stream.Flush();
        }

        private static byte[] Prelogin()
        {
            // Options VERSION, ENCRYPTION (0x02: not supported), INSTOPT, THREADID and MARS.
            byte[][] data = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            var reply = new MemoryStream();
            int offset = data.Length * 5 + 1;
            for (int i = 0; i < data.Length; i++)
            {
                reply.Write(new[] { (byte)i, (byte)(offset >> 8), (byte)offset, (byte)(data[i].Length >> 8), (byte)data[i].Length }, 0, 5);
                offset += data[i].Length;
            }
            reply.WriteByte(0xFF);
            foreach (byte[] option in data) reply.Write(option, 0, option.Length);
            return reply.ToArray();
        }

        /// <summary>
        /// The login message is never read, so any user name, password and database are accepted,
        /// unlike SQL Server, which checks the login and switches to the requested database.
        /// </summary>
        private static byte[] Login()
        {
            var loginAck = new MemoryStream();
            loginAck.Write(new byte[] { 1, 0x74, 0, 0, 0x04 }, 0, 5);
            WriteBVarChar(loginAck, "SqlServer stand-in");
            loginAck.Write(new byte[] { 15, 0, 0x07, 0xD0 }, 0, 4);

            var collation = new MemoryStream();
            collation.Write(new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }, 0, 8);

            var packetSize = new MemoryStream();
            packetSize.WriteByte(4);
            WriteBVarChar(packetSize, PacketSize.ToString());
            WriteBVarChar(packetSize, PacketSize.ToString());

            var reply = new MemoryStream();
            WriteToken(reply, 0xAD, loginAck.ToArray());
            WriteToken(reply, 0xE3, collation.ToArray());
            WriteToken(reply, 0xE3, packetSize.ToArray());
            byte[] done = Done(0xFD, 0, 0);
            reply.Write(done, 0, done.Length);
            return reply.ToArray();
        }

        /// <summary>
        /// The reply is only a DONE with the affected-row count and never any result rows, unlike
        /// SQL Server, which returns the rows a query selects.
        /// </summary>
        private static byte[] Batch(SqliteConnection database, byte[] message)
        {
            int start = BitConverter.ToInt32(message, 0);
            string sql = Encoding.Unicode.GetString(message, start, message.Length - start);
            try
            {
                return Done(0xFD, 0x10, Execute(database, sql, new Dictionary<string, object>()));
            }
            catch (Exception e)
            {
                return Concat(Error(e.Message), Done(0xFD, 0x02, 0));
            }
        }

        /// <summary>
        /// An sp_executesql call: the statement, the declarations, then the values by name.
        /// </summary>
        private static byte[] Rpc(SqliteConnection database, byte[] message)
        {
            try
            {
                var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                reader.ReadBytes(reader.ReadInt32() - 4);
                ushort nameLength = reader.ReadUInt16();
                // The procedure name or id is skipped without a check, so every RPC runs its first
                // parameter as SQL, unlike SQL Server, which calls the procedure it names.
                if (nameLength == 0xFFFF) reader.ReadUInt16();
                else reader.ReadChars(nameLength);
                reader.ReadUInt16();
                var values = new List<KeyValuePair<string, object>>();
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    string name = new string(reader.ReadChars(reader.ReadByte()));
                    reader.ReadByte();
                    values.Add(new KeyValuePair<string, object>(name, ReadValue(reader)));
                }
                var parameters = new Dictionary<string, object>();
                // The declarations in the second parameter are ignored and SQLite binds the values
                // by name as they came, unlike sp_executesql, which converts each value to its
                // declared type.
                for (int i = 2; i < values.Count; i++) parameters[values[i].Key] = values[i].Value;
                long count = Execute(database, (string)values[0].Value, parameters);
                return Concat(Done(0xFF, 0x10, count), new byte[] { 0x79, 0, 0, 0, 0 }, Done(0xFE, 0, 0));
            }
            catch (Exception e)
            {
                return Concat(Error(e.Message), Done(0xFE, 0x02, 0));
            }
        }

        /// <summary>A parameter's type info and value: INTN, or NVARCHAR (PLP chunks for max).</summary>
        private static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            if (type == 0x26)
            {
                reader.ReadByte();
                byte size = reader.ReadByte();
                if (size == 0) return null;
                byte[] bytes = reader.ReadBytes(size);
                return size == 8 ? BitConverter.ToInt64(bytes, 0) : size == 4 ? BitConverter.ToInt32(bytes, 0) : size == 2 ? BitConverter.ToInt16(bytes, 0) : (long)bytes[0];
            }
            if (type != 0xE7) throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported by the stand-in.");
            ushort maxLength = reader.ReadUInt16();
            reader.ReadBytes(5);
            if (maxLength != 0xFFFF)
            {
                ushort length = reader.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
            }
            if (reader.ReadUInt64() == ulong.MaxValue) return null;
            var text = new MemoryStream();
            for (int chunk = reader.ReadInt32(); chunk != 0; chunk = reader.ReadInt32())
                text.Write(reader.ReadBytes(chunk), 0, chunk);
            return Encoding.Unicode.GetString(text.ToArray());
        }

        /// <summary>
        /// One lock makes statements from all connections run one at a time, unlike SQL Server,
        /// which runs sessions concurrently.
        /// </summary>
        private static long Execute(SqliteConnection database, string sql, Dictionary<string, object> parameters)
        {
            lock (Gate)
            {
                using (SqliteCommand command = database.CreateCommand())
                {
                    command.CommandText = sql;
                    foreach (var parameter in parameters)
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                    return command.ExecuteNonQuery();
                }
            }
        }

        private static byte[] Done(byte token, ushort status, long count)
        {
            var done = new MemoryStream();
            done.WriteByte(token);
            done.Write(BitConverter.GetBytes(status), 0, 2);
            done.Write(new byte[2], 0, 2);
            done.Write(BitConverter.GetBytes(count), 0, 8);
            return done.ToArray();
        }

        private static byte[] Error(string text)
        {
            var error = new MemoryStream();
            error.Write(BitConverter.GetBytes(50000), 0, 4);
            error.Write(new byte[] { 1, 16 }, 0, 2);
            error.Write(BitConverter.GetBytes((ushort)text.Length), 0, 2);
            byte[] chars = Encoding.Unicode.GetBytes(text);
            error.Write(chars, 0, chars.Length);
            WriteBVarChar(error, "SqlServer stand-in");
            WriteBVarChar(error, "");
            error.Write(BitConverter.GetBytes(1), 0, 4);
            var token = new MemoryStream();
            WriteToken(token, 0xAA, error.ToArray());
            return token.ToArray();
        }

        private static void WriteToken(Stream stream, byte token, byte[] body)
        {
            stream.WriteByte(token);
            stream.Write(BitConverter.GetBytes((ushort)body.Length), 0, 2);
            stream.Write(body, 0, body.Length);
        }

        private static void WriteBVarChar(Stream stream, string text)
        {
            stream.WriteByte((byte)text.Length);
            byte[] chars = Encoding.Unicode.GetBytes(text);
            stream.Write(chars, 0, chars.Length);
        }

        private static byte[] Concat(params byte[][] parts)
        {
            var all = new MemoryStream();
            foreach (byte[] part in parts) all.Write(part, 0, part.Length);
            return all.ToArray();
        }
    }
}
