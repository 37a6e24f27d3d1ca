/*
 * Stand-in for Microsoft SQL Server, which does not run on this machine: a small TDS server that
 * is enough for System.Data.SqlClient and Mono's SqlClient. It answers PRELOGIN without
 * encryption, accepts any LOGIN7 without checking the password, opens the database that the login
 * names as the SQLite file <name>.db in the folder it is given (an unknown database fails the
 * login), runs each SQL batch on it through Microsoft.Data.Sqlite and returns the rows as NVARCHAR
 * columns, or the error. Usage: SqlServer <folder> [port], port 1433 by default, on 127.0.0.1.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var folder = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
            var port = args.Length > 1 ? int.Parse(args[1]) : 1433;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{port}, databases in {folder}");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new TdsSession(client, folder).Run()) { IsBackground = true }.Start();
            }
        }
    }

    public class TdsSession
    {
        private const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Attention = 0x06, Reply = 0x04;
        /// <summary>
        /// Every reply is cut into packets of this size, and the packet size a client asks for in
        /// LOGIN7 is not read, whereas SQL Server uses the negotiated size and reports it in an
        /// ENVCHANGE token.
        /// </summary>
        private const int PacketSize = 4096;
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly string _folder;
        private SqliteConnection _database;

        public TdsSession(TcpClient client, string folder)
        {
            _client = client;
            _stream = client.GetStream();
            _folder = folder;
        }

        public void Run()
        {
            try
            {
                while (ReadMessage(out var type, out var data))
                {
                    switch (type)
                    {
                        case PreLogin:
                            SendPreLoginResponse();
                            break;
                        case Login7:
                            if (!Login(data))
                            {
                                return;
                            }
                            break;
                        case SqlBatch:
                            var headersLength = BitConverter.ToInt32(data, 0);
                            RunBatch(Encoding.Unicode.GetString(data, headersLength, data.Length - headersLength));
                            break;
                        case Attention:
                            Send(Done(0x0020, 0));
                            break;
                        // RPC requests, which SqlClient sends for commands with parameters, end up
                        // here and get an error, whereas SQL Server runs them.
                        default:
                            Send(Error(50000, 16, $"Unsupported TDS message type {type}."), Done(0x0002, 0));
                            break;
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                _database?.Dispose();
                _client.Close();
            }
        }

        /// <summary>
        /// Reads the packets of one message up to the one marked end of message.
        /// </summary>
        private bool ReadMessage(out byte type, out byte[] data)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExactly(header))
                {
                    data = null;
                    return false;
                }
                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(body))
                {
                    data = null;
                    return false;
                }
                message.Write(body);
            }
            while ((header[1] & 0x01) == 0);
            data = message.ToArray();
            return true;
        }

        private bool ReadExactly(byte[] buffer)
        {
            for (int read = 0, count; read < buffer.Length; read += count)
            {
                count = _stream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    return false;
                }
            }
            return true;
        }

        private void Send(params byte[][] tokens)
        {
            var payload = tokens.SelectMany(token => token).ToArray();
            var packetId = 1;
            for (var offset = 0; offset == 0 || offset < payload.Length; offset += PacketSize - 8)
            {
                var length = Math.Min(PacketSize - 8, payload.Length - offset);
                var last = offset + length >= payload.Length;
                var packet = new byte[length + 8];
                packet[0] = Reply;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = (byte)packetId++;
                Array.Copy(payload, offset, packet, 8, length);
                _stream.Write(packet);
                if (last)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// VERSION, ENCRYPTION (not supported), INSTOPT, THREADID and MARS (off).
        /// </summary>
        private void SendPreLoginResponse()
        {
            var options = new (byte Token, byte[] Value)[]
            {
                (0x00, new byte[] { 16, 0, 0, 0, 0, 0 }),
                (0x01, new byte[] { 0x02 }),
                (0x02, new byte[] { 0x00 }),
                (0x03, new byte[0]),
                (0x04, new byte[] { 0x00 }),
            };
            var response = new List<byte>();
            var offset = options.Length * 5 + 1;
            foreach (var (token, value) in options)
            {
                response.AddRange(new[] { token, (byte)(offset >> 8), (byte)offset, (byte)(value.Length >> 8), (byte)value.Length });
                offset += value.Length;
            }
            response.Add(0xFF);
            foreach (var (_, value) in options)
            {
                response.AddRange(value);
            }
            Send(response.ToArray());
        }

        private bool Login(byte[] login)
        {
            var user = LoginText(login, 40);
            var database = LoginText(login, 68);
            // An empty database name opens master.db, yet the ENVCHANGE below reports the empty
            // name, whereas SQL Server reports the database it opened.
            var file = Path.Combine(_folder, (database.Length > 0 ? database : "master") + ".db");
            if (database.Contains('/') || database.Contains('\\') || !File.Exists(file))
            {
                Send(Error(4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed."),
                    Error(18456, 14, $"Login failed for user '{user}'."),
                    Done(0x0002, 0));
                return false;
            }
            _database = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file }.ToString());
            _database.Open();

            var loginAck = new List<byte> { 0x01, 0x74, 0x00, 0x00, 0x04 };
            loginAck.AddRange(BVarChar("Microsoft SQL Server"));
            loginAck.AddRange(new byte[] { 16, 0, 0, 0 });
            var envChange = new List<byte> { 0x01 };
            envChange.AddRange(BVarChar(database));
            envChange.AddRange(BVarChar("master"));
            Send(Token(0xAD, loginAck), Token(0xE3, envChange), Done(0x0000, 0));
            return true;
        }

        /// <summary>
        /// A LOGIN7 text field: its offset and length in characters stand at the given place.
        /// </summary>
        private static string LoginText(byte[] login, int place)
        {
            return Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, place), BitConverter.ToUInt16(login, place + 2) * 2);
        }

        private void RunBatch(string sql)
        {
            var tokens = new List<byte[]>();
            try
            {
                using var command = _database.CreateCommand();
                // The batch goes to SQLite as sent, so T-SQL that SQLite does not accept fails
                // with SQLite's message rather than SQL Server's.
                command.CommandText = sql;
                using var reader = command.ExecuteReader();
                do
                {
                    if (reader.FieldCount == 0)
                    {
                        continue;
                    }
                    tokens.Add(ColumnMetadata(reader));
                    var rows = 0;
                    while (reader.Read())
                    {
                        tokens.Add(Row(reader));
                        rows++;
                    }
                    tokens.Add(Done(0x0011, rows));
                }
                while (reader.NextResult());
                tokens.Add(Done(0x0010, Math.Max(reader.RecordsAffected, 0)));
            }
            catch (SqliteException e)
            {
                // Every SQLite failure becomes error 50000 at severity 16, while SQL Server
                // reports a number specific to each error.
                tokens.Add(Error(50000, 16, e.Message));
                tokens.Add(Done(0x0002, 0));
            }
            Send(tokens.ToArray());
        }

        private static byte[] ColumnMetadata(SqliteDataReader reader)
        {
            var metadata = new List<byte> { 0x81 };
            metadata.AddRange(BitConverter.GetBytes((ushort)reader.FieldCount));
            for (var i = 0; i < reader.FieldCount; i++)
            {
                // user type, flags (nullable), NVARCHAR(4000) with Latin1_General_CI_AS, name
                metadata.AddRange(new byte[] { 0, 0, 0, 0, 0x01, 0x00, 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                metadata.AddRange(BVarChar(reader.GetName(i)));
            }
            return metadata.ToArray();
        }

        private static byte[] Row(SqliteDataReader reader)
        {
            var row = new List<byte> { 0xD1 };
            for (var i = 0; i < reader.FieldCount; i++)
            {
                if (reader.IsDBNull(i))
                {
                    row.AddRange(new byte[] { 0xFF, 0xFF });
                    continue;
                }
                var text = Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
                // Values longer than 4000 characters are cut to 4000 here; SQL Server does not
                // shorten a value it returns.
                var bytes = Encoding.Unicode.GetBytes(text.Length > 4000 ? text.Substring(0, 4000) : text);
                row.AddRange(BitConverter.GetBytes((ushort)bytes.Length));
                row.AddRange(bytes);
            }
            return row.ToArray();
        }

        private static byte[] Done(ushort status, long rowCount)
        {
            var done = new List<byte> { 0xFD };
            done.AddRange(BitConverter.GetBytes(status));
            done.AddRange(new byte[] { 0xC1, 0x00 });
            done.AddRange(BitConverter.GetBytes(rowCount));
            return done.ToArray();
        }

        private static byte[] Error(int number, byte severity, string message)
        {
            var error = new List<byte>();
            error.AddRange(BitConverter.GetBytes(number));
            error.AddRange(new byte[] { 1, severity });
            error.AddRange(BitConverter.GetBytes((ushort)message.Length));
            error.AddRange(Encoding.Unicode.GetBytes(message));
            error.AddRange(BVarChar("localhost"));
            error.AddRange(BVarChar(""));
            error.AddRange(BitConverter.GetBytes(1));
            return Token(0xAA, error);
        }

        /// <summary>
        /// A token with a two-byte length before its body.
        /// </summary>
        private static byte[] Token(byte type, List<byte> body)
        {
            var token = new List<byte> { type };
            token.AddRange(BitConverter.GetBytes((ushort)body.Count));
            token.AddRange(body);
            return token.ToArray();
        }

        private static byte[] BVarChar(string text)
        {
            var bytes = new List<byte> { (byte)text.Length };
            bytes.AddRange(Encoding.Unicode.GetBytes(text));
            return bytes.ToArray();
        }
    }
}
