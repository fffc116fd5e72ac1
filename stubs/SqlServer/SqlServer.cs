// Stand-in for SQL Server and its IDRS database: a TDS listener on 127.0.0.1 that speaks just enough
// for SqlClient (PRELOGIN without encryption, LOGIN7 accepted at once, SQL batches) and answers
// `exec GetExpiredEEDataDevices N` from a device file: a line a device, its UID and the date
// (yyyy-MM-dd) its EE data was last pushed. Rows are (LastPushed, UID); any other batch gets an error.
// Usage: SqlServer.exe PORT DEVICEFILE
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Intermec.SmartSystems.Stubs
{
    static class SqlServer
    {
        const int PacketSize = 4096;
        static string deviceFile;

        static void Main(string[] args)
        {
            deviceFile = args[1];
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SqlServer listening on 127.0.0.1,{0}", args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                byte type;
                byte[] message;
                // Any other packet type, including an attention, gets no reply here; SQL Server
                // answers an attention with a DONE token that has the attention flag set.
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    MemoryStream reply = new MemoryStream();
                    // This reply is the same whatever the client sent, whereas SQL Server reads
                    // the client's PRELOGIN options, such as its encryption request, before
                    // choosing its own.
                    if (type == 18)         // PRELOGIN: VERSION, ENCRYPTION = not supported
                        reply.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 14, 0, 0, 0, 0, 0, 2 }, 0, 18);
                    else if (type == 16)    // LOGIN7
                        Login(reply);
                    else if (type == 1)     // SQL batch: ALL_HEADERS, then the text
                        Batch(reply, Encoding.Unicode.GetString(message, BitConverter.ToInt32(message, 0),
                                                                  message.Length - BitConverter.ToInt32(message, 0)));
                    else
                        continue;
                    Send(stream, reply.ToArray());
                }
            }
        }

        static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header, 8))
                    return null;
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, body, body.Length))
                    return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) <= 0)
                    return false;
            return true;
        }

        static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 }, 0, 8);
                stream.Write(data, offset, length);
                offset += length;
            } while (offset < data.Length);
        }

        /// <summary>
        /// Any login is accepted with no check of user, password or integrated-security exchange,
        /// whereas SQL Server authenticates the login and answers a failed one with an error token.
        /// </summary>
        static void Login(MemoryStream reply)
        {
            MemoryStream ack = new MemoryStream();
            ack.WriteByte(1);                                   // interface: SQL
            ack.Write(new byte[] { 0x74, 0, 0, 4 }, 0, 4);      // TDS 7.4
            BVarChar(ack, "Microsoft SQL Server");
            ack.Write(new byte[] { 13, 0, 0, 0 }, 0, 4);
            Token(reply, 0xAD, ack.ToArray());

            MemoryStream database = new MemoryStream();
            database.WriteByte(1);                              // database changed
            BVarChar(database, "IDRS");
            BVarChar(database, "master");
            Token(reply, 0xE3, database.ToArray());
            Done(reply, 0, 0);
        }

        static void Batch(MemoryStream reply, string sql)
        {
            Match match = Regex.Match(sql, @"^\s*exec\s+GetExpiredEEDataDevices\s+(\d+)\s*;?\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                Error(reply, 2812, "Could not find stored procedure or statement: " + sql.Trim());
                return;
            }
            DateTime expired = DateTime.Today.AddDays(-int.Parse(match.Groups[1].Value));
            List<string[]> rows = new List<string[]>();
            foreach (string line in File.ReadAllLines(deviceFile))
            {
                string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 2 && DateTime.ParseExact(fields[1], "yyyy-MM-dd", CultureInfo.InvariantCulture) < expired)
                    rows.Add(new string[] { fields[1], fields[0] });
            }

            string[] columns = { "LastPushed", "UID" };
            reply.WriteByte(0x81);
            UShort(reply, columns.Length);
            foreach (string column in columns)
            {
                // UserType, Flags (nullable), NVARCHAR(100), collation, name
                reply.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 200, 0, 0x09, 0x04, 0xD0, 0x00, 0x34 }, 0, 14);
                BVarChar(reply, column);
            }
            foreach (string[] row in rows)
            {
                reply.WriteByte(0xD1);
                foreach (string value in row)
                {
                    byte[] bytes = Encoding.Unicode.GetBytes(value);
                    UShort(reply, bytes.Length);
                    reply.Write(bytes, 0, bytes.Length);
                }
            }
            Done(reply, 0x10, rows.Count);
        }

        static void Error(MemoryStream reply, int number, string message)
        {
            MemoryStream error = new MemoryStream();
            error.Write(BitConverter.GetBytes(number), 0, 4);
            error.WriteByte(1);                                 // state
            error.WriteByte(16);                                // class: user error
            UShort(error, message.Length);
            error.Write(Encoding.Unicode.GetBytes(message), 0, message.Length * 2);
            BVarChar(error, "GPS-SQLSTUB");
            BVarChar(error, "");
            error.Write(BitConverter.GetBytes(1), 0, 4);        // line
            Token(reply, 0xAA, error.ToArray());
            Done(reply, 0x02, 0);
        }

        static void Token(MemoryStream reply, byte token, byte[] data)
        {
            reply.WriteByte(token);
            UShort(reply, data.Length);
            reply.Write(data, 0, data.Length);
        }

        static void Done(MemoryStream reply, int status, long count)
        {
            reply.WriteByte(0xFD);
            UShort(reply, status);
            UShort(reply, 0xC1);                                // SELECT
            reply.Write(BitConverter.GetBytes(count), 0, 8);
        }

        static void UShort(MemoryStream stream, int value)
        {
            stream.Write(BitConverter.GetBytes((ushort)value), 0, 2);
        }

        static void BVarChar(MemoryStream stream, string value)
        {
            stream.WriteByte((byte)value.Length);
            stream.Write(Encoding.Unicode.GetBytes(value), 0, value.Length * 2);
        }
    }
}
