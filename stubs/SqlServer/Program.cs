// SQL Server stand-in for Telderix.Applications.Common's tests and tries: SQL Server cannot be had
// on these machines. It listens on 127.0.0.1 at the port given first on its command line, loads
// the .sql files given after it, and speaks as much TDS 7.4 as the library's calls through
// System.Data.SqlClient need: PRELOGIN (no encryption), LOGIN7, SQL batches, and RPC requests by
// procedure name or sp_executesql. The statements themselves run in one in-memory SQLite
// database (Database.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: SqlServer.Stub <port> [script.sql ...]");
                return 2;
            }

            var database = new Database();
            for (int i = 1; i < args.Length; i++)
            {
                database.RunScript(File.ReadAllText(args[i]));
            }

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}", port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                // Each connection runs on its own thread against the same Database, whose lock
                // runs one batch at a time across all connections, unlike SQL Server's concurrent
                // requests.
                new Thread(() => new Session(client, database).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>One client connection: TDS packets in, token streams out.</summary>
    internal sealed class Session
    {
        private const byte SqlBatch = 0x01, Rpc = 0x03, TabularResult = 0x04, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;
        private const ushort SpExecuteSql = 10;

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly Database database;
        private int packetSize = 4096;

        public Session(TcpClient client, Database database)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.database = database;
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte type;
                    byte[] message = ReadMessage(out type);
                    if (message == null)
                    {
                        break;
                    }

                    switch (type)
                    {
                        case PreLogin: Send(PreLoginResponse()); break;
                        case Login7: Send(LoginResponse(message)); break;
                        case SqlBatch: Send(RunBatch(message)); break;
                        case Rpc: Send(RunRpc(message)); break;
                        // Each request is answered in full before the next packet is read, so an
                        // attention only gets its acknowledging DONE. Nothing is left to cancel,
                        // unlike SQL Server, which stops the running request.
                        case Attention: Send(new TokenWriter().Done(TokenWriter.DoneAttention, 0, -1).ToArray()); break;
                        default: throw new InvalidDataException("Unsupported TDS packet type " + type);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is InvalidDataException)
            {
                Console.Error.WriteLine("Connection ended: {0}", ex.Message);
            }
            finally
            {
                client.Close();
            }
        }

        /// <summary>Reads packets until one carries the end-of-message status; null when the client has gone.</summary>
        private byte[] ReadMessage(out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            byte[] header = new byte[8];
            while (true)
            {
                if (!ReadExactly(header))
                {
                    return null;
                }

                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] payload = new byte[length - 8];
                if (!ReadExactly(payload))
                {
                    return null;
                }

                message.Write(payload, 0, payload.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        private bool ReadExactly(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    return false;
                }

                read += n;
            }

            return true;
        }

        /// <summary>Sends a response as tabular-result packets no larger than the negotiated size.</summary>
        private void Send(byte[] data)
        {
            int chunk = packetSize - 8;
            byte packetId = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(chunk, data.Length - offset);
                bool last = offset + length == data.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = TabularResult;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < data.Length);
        }

        private static byte[] PreLoginResponse()
        {
            // Options: VERSION, ENCRYPTION (not supported, so the client logs in without TLS),
            // INSTOPT, THREADID, MARS; each is token, offset and length, then the data.
            byte[][] data =
            {
                new byte[] { 16, 0, 0x03, 0xE8, 0, 0 },
                new byte[] { 0x02 },
                new byte[] { 0x00 },
                new byte[0],
                new byte[] { 0x00 },
            };
            var output = new MemoryStream();
            int offset = data.Length * 5 + 1;
            for (int i = 0; i < data.Length; i++)
            {
                output.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)data[i].Length }, 0, 5);
                offset += data[i].Length;
            }

            output.WriteByte(0xFF);
            foreach (byte[] d in data)
            {
                output.Write(d, 0, d.Length);
            }

            return output.ToArray();
        }

        private byte[] LoginResponse(byte[] login)
        {
            // User name and password are never read, so every login succeeds, and the database
            // name is only echoed back. SQL Server checks the credentials and switches to that
            // database.
            int requested = BitConverter.ToInt32(login, 8);
            string databaseName = LoginString(login, 68);
            if (string.IsNullOrEmpty(databaseName))
            {
                databaseName = "master";
            }

            var writer = new TokenWriter();
            writer.EnvChange(1, databaseName, "master");
            writer.CollationChange();
            writer.LoginAck();
            writer.EnvChange(4, requested.ToString(), packetSize.ToString());
            writer.Done(0, 0, -1);
            byte[] response = writer.ToArray();
            // The client's requested packet size is taken as it is, without the limits SQL Server
            // puts on it.
            packetSize = requested;
            return response;
        }

        /// <summary>A LOGIN7 string: its offset and length in characters stand at the given place.</summary>
        private static string LoginString(byte[] login, int at)
        {
            int offset = BitConverter.ToUInt16(login, at);
            int length = BitConverter.ToUInt16(login, at + 2);
            return Encoding.Unicode.GetString(login, offset, length * 2);
        }

        private byte[] RunBatch(byte[] message)
        {
            int headers = BitConverter.ToInt32(message, 0);
            string sql = Encoding.Unicode.GetString(message, headers, message.Length - headers);
            var writer = new TokenWriter();
            // If a statement fails, no result of the batch's earlier statements is sent, though
            // their changes stay, and the statements after it do not run. SQL Server sends the
            // earlier results and carries on after many statement errors.
            try
            {
                List<Result> results = database.RunBatch(sql, new Dictionary<string, object>());
                for (int i = 0; i < results.Count; i++)
                {
                    writer.Result(results[i], TokenWriter.DoneToken, i < results.Count - 1);
                }
            }
            catch (SqlServerError error)
            {
                writer.Error(error);
                writer.Done(TokenWriter.DoneError, 0, -1);
            }

            return writer.ToArray();
        }

        private byte[] RunRpc(byte[] message)
        {
            var reader = new TdsReader(message);
            reader.Skip(reader.Int32At(0));
            ushort nameLength = reader.UInt16();
            string procedure = null;
            ushort procId = 0;
            if (nameLength == 0xFFFF)
            {
                procId = reader.UInt16();
            }
            else
            {
                procedure = reader.Unicode(nameLength);
            }

            reader.UInt16();
            var names = new List<string>();
            var values = new List<object>();
            while (!reader.AtEnd)
            {
                names.Add(reader.Unicode(reader.Byte()));
                // The parameter's status flags are skipped, so output parameters get no value
                // back, unlike SQL Server.
                reader.Byte();
                values.Add(reader.TypedValue());
            }

            var writer = new TokenWriter();
            try
            {
                // sp_executesql sends the statement and the parameters' declarations before the
                // values; a procedure called by name sends only the values.
                var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for (int i = procedure == null ? 2 : 0; i < names.Count; i++)
                {
                    parameters[names[i]] = values[i];
                }

                List<Result> results;
                if (procedure != null)
                {
                    results = database.RunProcedure(procedure, parameters);
                }
                else if (procId == SpExecuteSql)
                {
                    results = database.RunBatch((string)values[0], parameters);
                }
                else
                {
                    throw new SqlServerError(2812, string.Format("Could not find stored procedure with id {0}.", procId));
                }

                foreach (Result result in results)
                {
                    writer.Result(result, TokenWriter.DoneInProcToken, true);
                }

                // The return status is always 0, whatever the procedure does.
                writer.ReturnStatus(0);
                writer.DoneProc(0);
            }
            catch (SqlServerError error)
            {
                writer.Error(error);
                writer.DoneProc(TokenWriter.DoneError);
            }

            return writer.ToArray();
        }
    }

    /// <summary>Reads the parts of an RPC request: lengths, names and typed parameter values.</summary>
    internal sealed class TdsReader
    {
        private readonly byte[] data;
        private int position;

        public TdsReader(byte[] data)
        {
            this.data = data;
        }

        public bool AtEnd => position >= data.Length;

        public int Int32At(int at) => BitConverter.ToInt32(data, at);

        public void Skip(int count) => position += count;

        public byte Byte() => data[position++];

        public ushort UInt16()
        {
            ushort value = BitConverter.ToUInt16(data, position);
            position += 2;
            return value;
        }

        public string Unicode(int characters)
        {
            string value = Encoding.Unicode.GetString(data, position, characters * 2);
            position += characters * 2;
            return value;
        }

        private byte[] Bytes(int count)
        {
            byte[] value = new byte[count];
            Buffer.BlockCopy(data, position, value, 0, count);
            position += count;
            return value;
        }

        /// <summary>A TYPE_INFO and its value: int, datetime, (n)varchar and (n)char, or NULL.</summary>
        public object TypedValue()
        {
            byte type = Byte();
            switch (type)
            {
                case 0x26: // INTN
                    {
                        Byte();
                        int length = Byte();
                        byte[] bytes = Bytes(length);
                        switch (length)
                        {
                            case 0: return null;
                            case 1: return (long)bytes[0];
                            case 2: return (long)BitConverter.ToInt16(bytes, 0);
                            case 4: return (long)BitConverter.ToInt32(bytes, 0);
                            default: return BitConverter.ToInt64(bytes, 0);
                        }
                    }

                case 0x6F: // DATETIMN
                    {
                        Byte();
                        int length = Byte();
                        if (length == 0)
                        {
                            return null;
                        }

                        byte[] bytes = Bytes(length);
                        if (length == 4)
                        {
                            return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(bytes, 0)).AddMinutes(BitConverter.ToUInt16(bytes, 2));
                        }

                        return TokenWriter.BaseDate.AddDays(BitConverter.ToInt32(bytes, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(bytes, 4) * 10 / 3.0));
                    }

                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                case 0xA7: // BIGVARCHAR
                case 0xAF: // BIGCHAR
                    {
                        bool unicode = type == 0xE7 || type == 0xEF;
                        ushort maxLength = UInt16();
                        // The collation is skipped, so varchar values are decoded as code page
                        // 1252 whatever collation the client sends.
                        Skip(5);
                        byte[] bytes = maxLength == 0xFFFF ? PartiallyLengthPrefixed() : LengthPrefixed();
                        if (bytes == null)
                        {
                            return null;
                        }

                        return unicode ? Encoding.Unicode.GetString(bytes) : TokenWriter.CodePage.GetString(bytes);
                    }

                // Only the types above are read. bit, decimal, float, varbinary and others, which
                // SQL Server accepts, are not.
                default:
                    throw new SqlServerError(8016, string.Format("The parameter type 0x{0:X2} is not supported by this stand-in.", type));
            }
        }

        private byte[] LengthPrefixed()
        {
            ushort length = UInt16();
            return length == 0xFFFF ? null : Bytes(length);
        }

        /// <summary>A (max) value: its total length, then chunks up to a zero-length one.</summary>
        private byte[] PartiallyLengthPrefixed()
        {
            ulong total = BitConverter.ToUInt64(data, position);
            position += 8;
            if (total == ulong.MaxValue)
            {
                return null;
            }

            var value = new MemoryStream();
            while (true)
            {
                int chunk = BitConverter.ToInt32(data, position);
                position += 4;
                if (chunk == 0)
                {
                    return value.ToArray();
                }

                value.Write(Bytes(chunk), 0, chunk);
            }
        }
    }

    /// <summary>Builds a token stream: results, errors, DONE tokens and the login's answers.</summary>
    internal sealed class TokenWriter
    {
        public const byte DoneToken = 0xFD, DoneProcToken = 0xFE, DoneInProcToken = 0xFF;
        public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        private const ushort SelectCommand = 0xC1;
        private const int MaxShortBytes = 8000;

        public static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
        public static readonly Encoding CodePage;

        /// <summary>SQL_Latin1_General_CP1_CI_AS: LCID 1033, case-insensitive, sort id 52 (code page 1252).</summary>
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly MemoryStream output = new MemoryStream();
        private readonly BinaryWriter writer;

        static TokenWriter()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            CodePage = Encoding.GetEncoding(1252);
        }

        public TokenWriter()
        {
            writer = new BinaryWriter(output);
        }

        public byte[] ToArray()
        {
            writer.Flush();
            return output.ToArray();
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            writer.Write((byte)0xE3);
            writer.Write((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
            writer.Write(type);
            ShortString(newValue);
            ShortString(oldValue);
        }

        public void CollationChange()
        {
            writer.Write((byte)0xE3);
            writer.Write((ushort)(3 + Collation.Length));
            writer.Write((byte)7);
            writer.Write((byte)Collation.Length);
            writer.Write(Collation);
            writer.Write((byte)0);
        }

        public void LoginAck()
        {
            const string name = "Microsoft SQL Server";
            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + 1 + 2 * name.Length + 4));
            writer.Write((byte)1);
            writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ShortString(name);
            writer.Write(new byte[] { 16, 0, 0x03, 0xE8 });
        }

        public void Error(SqlServerError error)
        {
            const string server = "SqlServerStub";
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + 2 * error.Message.Length + 1 + 2 * server.Length + 1 + 4));
            writer.Write(error.Number);
            writer.Write((byte)1);
            writer.Write((byte)16);
            writer.Write((ushort)error.Message.Length);
            writer.Write(Encoding.Unicode.GetBytes(error.Message));
            ShortString(server);
            ShortString("");
            writer.Write(1);
        }

        public void ReturnStatus(int status)
        {
            writer.Write((byte)0x79);
            writer.Write(status);
        }

        public void DoneProc(ushort status)
        {
            Done(DoneProcToken, status, 0, -1);
        }

        public TokenWriter Done(ushort status, ushort command, long count)
        {
            Done(DoneToken, status, command, count);
            return this;
        }

        private void Done(byte token, ushort status, ushort command, long count)
        {
            writer.Write(token);
            writer.Write((ushort)(count >= 0 ? status | DoneCount : status));
            writer.Write(command);
            writer.Write(count >= 0 ? count : 0L);
        }

        /// <summary>A statement's outcome: its rows, if it is a query, then its DONE or DONEINPROC.</summary>
        public void Result(Result result, byte doneToken, bool more)
        {
            ushort status = more ? DoneMore : (ushort)0;
            if (result.Columns == null)
            {
                Done(doneToken, status, 0, result.RecordsAffected);
                return;
            }

            ColumnKind[] kinds = new ColumnKind[result.Columns.Count];
            for (int c = 0; c < kinds.Length; c++)
            {
                kinds[c] = Kind(result, c);
            }

            writer.Write((byte)0x81);
            writer.Write((ushort)kinds.Length);
            for (int c = 0; c < kinds.Length; c++)
            {
                writer.Write(0);
                // Every column is marked nullable and given user type 0, whatever the table
                // declares.
                writer.Write((ushort)0x0001);
                switch (kinds[c])
                {
                    case ColumnKind.Int: writer.Write((byte)0x26); writer.Write((byte)4); break;
                    case ColumnKind.BigInt: writer.Write((byte)0x26); writer.Write((byte)8); break;
                    case ColumnKind.DateTime: writer.Write((byte)0x6F); writer.Write((byte)8); break;
                    default:
                        writer.Write((byte)0xE7);
                        writer.Write(kinds[c] == ColumnKind.LongText ? (ushort)0xFFFF : (ushort)MaxShortBytes);
                        writer.Write(Collation);
                        break;
                }

                ShortString(result.Columns[c]);
            }

            foreach (object[] row in result.Rows)
            {
                writer.Write((byte)0xD1);
                for (int c = 0; c < kinds.Length; c++)
                {
                    Value(kinds[c], row[c]);
                }
            }

            Done(doneToken, status, SelectCommand, result.Rows.Count);
        }

        private enum ColumnKind { Int, BigInt, DateTime, Text, LongText }

        /// <summary>
        /// A column's TDS type from its declared type (for an expression, SQLite's type of its
        /// value): integers as int, or bigint where a value needs it; dates as datetime; the rest
        /// as nvarchar, or nvarchar(max) where a value is longer than 4,000 characters.
        /// </summary>
        private static ColumnKind Kind(Result result, int column)
        {
            string declared = (result.DeclaredTypes[column] ?? "").ToLowerInvariant();
            if (declared.Contains("date"))
            {
                return ColumnKind.DateTime;
            }

            if (declared.Contains("int"))
            {
                // SQL Server types a column by its declaration. Here the same integer column can
                // go out as int in one result and as bigint in another.
                return result.Rows.Exists(r => r[column] is long n && (n < int.MinValue || n > int.MaxValue)) ? ColumnKind.BigInt : ColumnKind.Int;
            }

            // Declared types that match neither check, such as bit, real, float or decimal, go out
            // as nvarchar text. The client then reads strings where SQL Server would send the
            // column's own type.
            return result.Rows.Exists(r => r[column] != null && Convert.ToString(r[column], System.Globalization.CultureInfo.InvariantCulture).Length * 2 > MaxShortBytes)
                ? ColumnKind.LongText : ColumnKind.Text;
        }

        private void Value(ColumnKind kind, object value)
        {
            switch (kind)
            {
                case ColumnKind.Int:
                case ColumnKind.BigInt:
                    if (value == null)
                    {
                        writer.Write((byte)0);
                    }
                    else if (kind == ColumnKind.Int)
                    {
                        writer.Write((byte)4);
                        writer.Write(Convert.ToInt32(value));
                    }
                    else
                    {
                        writer.Write((byte)8);
                        writer.Write(Convert.ToInt64(value));
                    }

                    break;

                case ColumnKind.DateTime:
                    if (value == null)
                    {
                        writer.Write((byte)0);
                    }
                    else
                    {
                        DateTime date = value as DateTime? ?? DateTime.Parse((string)value, System.Globalization.CultureInfo.InvariantCulture);
                        TimeSpan time = date - date.Date;
                        writer.Write((byte)8);
                        writer.Write((int)(date.Date - BaseDate).TotalDays);
                        writer.Write((uint)Math.Round(time.TotalMilliseconds * 3 / 10));
                    }

                    break;

                default:
                    byte[] bytes = value == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                    if (kind == ColumnKind.Text)
                    {
                        writer.Write(bytes == null ? (ushort)0xFFFF : (ushort)bytes.Length);
                    }
                    else
                    {
                        writer.Write(bytes == null ? ulong.MaxValue : (ulong)bytes.Length);
                        if (bytes != null && bytes.Length > 0)
                        {
                            writer.Write(bytes.Length);
                        }

                        if (bytes != null)
                        {
                            writer.Write(bytes);
                            writer.Write(0);
                        }

                        break;
                    }

                    if (bytes != null)
                    {
                        writer.Write(bytes);
                    }

                    break;
            }
        }

        private void ShortString(string value)
        {
            writer.Write((byte)value.Length);
            writer.Write(Encoding.Unicode.GetBytes(value));
        }
    }
}
