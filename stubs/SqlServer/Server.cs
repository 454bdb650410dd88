/*
 * Stand-in for Microsoft SQL Server on these machines. It listens on 127.0.0.1 and speaks the part
 * of TDS 7.4 that System.Data.SqlClient uses: pre-login (no encryption), login, SQL batches, RPC
 * calls (sp_executesql with its parameters) and transaction requests. It runs no T-SQL: it logs
 * each batch with its parameter values and answers from an answers file (see Answers.cs).
 *
 *   mono SqlServerStandIn.exe PORT ANSWERS [LOG]
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public class Server : IDisposable
    {
        /// <summary>
        /// Replies are always cut into packets of at most this many bytes, and no packet-size
        /// change is announced, whatever size the client asked for at login; a real server agrees
        /// the size in its login reply.
        /// </summary>
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // SQL_Latin1_General_CP1_CI_AS

        private readonly TcpListener listener;
        private readonly List<Answer> answers;
        private readonly TextWriter log;
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private long transactions;

        public Server(int port, List<Answer> answers, TextWriter log)
        {
            this.answers = answers;
            this.log = log;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>The port listened on: the one given, or the one chosen when 0 was given.</summary>
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SqlServerStandIn.exe PORT ANSWERS [LOG]");
                return 2;
            }
            TextWriter log = args.Length > 2 ? new StreamWriter(args[2], true) { AutoFlush = true } : Console.Out;
            using (var server = new Server(int.Parse(args[0]), Answers.Load(args[1]), log))
            {
                Console.Error.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
                stop.WaitOne();
            }
            return 0;
        }

        public void Dispose()
        {
            listener.Stop();
            lock (clients)
                foreach (TcpClient client in clients) client.Close();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (clients) clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Write(string text)
        {
            lock (log) log.WriteLine(text);
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    byte type;
                    byte[] message;
                    while ((message = Receive(stream, out type)) != null)
                    {
                        byte[] reply;
                        try { reply = Reply(type, message); }
                        catch (Exception ex) when (!(ex is IOException))
                        {
                            Write("-- could not read a request: " + ex.Message);
                            reply = Error(ex.Message, 0xFD);
                        }
                        Send(stream, reply);
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                lock (clients) clients.Remove(client);
            }
        }

        // One whole message: the payloads of its packets up to the one marked end of message.
        private static byte[] Receive(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null) return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] payload = ReadExactly(stream, length - 8);
                if (payload == null) return null;
                message.Write(payload, 0, payload.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0) return null;
                read += n;
            }
            return buffer;
        }

        private static void Send(Stream stream, byte[] reply)
        {
            int offset = 0;
            byte packet = 1;
            do
            {
                int size = Math.Min(PacketSize - 8, reply.Length - offset);
                bool last = offset + size == reply.Length;
                var buffer = new byte[size + 8];
                buffer[0] = 0x04;
                buffer[1] = (byte)(last ? 0x01 : 0x00);
                buffer[2] = (byte)((size + 8) >> 8);
                buffer[3] = (byte)(size + 8);
                buffer[6] = packet++;
                Array.Copy(reply, offset, buffer, 8, size);
                stream.Write(buffer, 0, buffer.Length);
                offset += size;
            } while (offset < reply.Length);
            stream.Flush();
        }

        private byte[] Reply(byte type, byte[] message)
        {
            switch (type)
            {
                case 0x12: return PreLogin();
                case 0x10: return Login(message);
                case 0x01: return Batch(message);
                case 0x03: return Rpc(message);
                case 0x0E: return Transaction(message);
                // Nothing is cancelled here, since each request on a connection is answered in
                // full before the next one is read; a real server stops the running batch before
                // it acknowledges.
                case 0x06: return Done(0xFD, 0x0020, 0, 0);   // attention: acknowledged
                default: throw new NotSupportedException("TDS message type " + type + " is not supported.");
            }
        }

        private static byte[] PreLogin()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, MARS (off), then the terminator.
            byte[][] values = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] tokens = { 0, 1, 2, 4 };
            var w = new TdsWriter();
            int offset = tokens.Length * 5 + 1;
            for (int i = 0; i < tokens.Length; i++)
            {
                w.Byte(tokens[i]);
                w.Byte((byte)(offset >> 8)); w.Byte((byte)offset);
                w.Byte(0); w.Byte((byte)values[i].Length);
                offset += values[i].Length;
            }
            w.Byte(0xFF);
            foreach (byte[] v in values) w.Bytes(v);
            return w.ToArray();
        }

        /// <summary>
        /// Any login is accepted: no user name or password is checked, and the database name read
        /// from the message is only logged and echoed, so every database sees the same answers; a
        /// real server authenticates the login and opens that database.
        /// </summary>
        private byte[] Login(byte[] message)
        {
            int at = BitConverter.ToUInt16(message, 68), chars = BitConverter.ToUInt16(message, 70);
            string database = chars == 0 ? "master" : Encoding.Unicode.GetString(message, at, chars * 2);
            Write("-- login to " + database);
            var w = new TdsWriter();
            string name = "SQL Server stand-in";
            w.Byte(0xAD); w.UShort(10 + name.Length * 2);
            w.Byte(1); w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.BVarChar(name); w.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            EnvChange(w, 1, Encoding.Unicode.GetBytes(database), Encoding.Unicode.GetBytes("master"), true);
            EnvChange(w, 7, Collation, new byte[0], false);
            w.Bytes(Done(0xFD, 0, 0, 0));
            return w.ToArray();
        }

        // An ENVCHANGE token; text values are counted in characters, binary ones in bytes.
        private static void EnvChange(TdsWriter w, byte type, byte[] newValue, byte[] oldValue, bool text)
        {
            w.Byte(0xE3); w.UShort(3 + newValue.Length + oldValue.Length);
            w.Byte(type);
            w.Byte((byte)(text ? newValue.Length / 2 : newValue.Length)); w.Bytes(newValue);
            w.Byte((byte)(text ? oldValue.Length / 2 : oldValue.Length)); w.Bytes(oldValue);
        }

        private static int SkipHeaders(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        private byte[] Transaction(byte[] message)
        {
            int at = SkipHeaders(message);
            int request = BitConverter.ToUInt16(message, at);
            var w = new TdsWriter();
            long id = Interlocked.Increment(ref transactions);
            // No transaction state is kept: begin, commit and rollback only log and send the
            // change notice, so a rollback undoes nothing, unlike on a real server.
            switch (request)
            {
                case 5:
                    Write("-- begin transaction");
                    EnvChange(w, 8, BitConverter.GetBytes(id), new byte[0], false);
                    break;
                case 7:
                    Write("-- commit");
                    EnvChange(w, 10, new byte[0], BitConverter.GetBytes(id), false);
                    break;
                case 8:
                    Write("-- rollback");
                    EnvChange(w, 9, new byte[0], BitConverter.GetBytes(id), false);
                    break;
                default:
                    Write("-- transaction request " + request);
                    break;
            }
            w.Bytes(Done(0xFD, 0, 0, 0));
            return w.ToArray();
        }

        private byte[] Batch(byte[] message)
        {
            int at = SkipHeaders(message);
            string sql = Encoding.Unicode.GetString(message, at, message.Length - at);
            Write(sql.TrimEnd() + Environment.NewLine + "GO");
            return Answer(sql, 0xFD);
        }

        private byte[] Rpc(byte[] message)
        {
            var r = new TdsReader(message, SkipHeaders(message));
            int nameLength = r.UShort();
            // A procedure called by its id is named sp_executesql only for id 10; any other id
            // becomes the text procedure, which is what gets logged and matched against the
            // answers, where a real server would run that procedure.
            string procedure = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "procedure") : r.Chars(nameLength);
            r.UShort();   // option flags
            var parameters = new List<KeyValuePair<string, object>>();
            while (!r.End)
            {
                string name = r.Chars(r.Byte());
                r.Byte();  // status
                parameters.Add(new KeyValuePair<string, object>(name, r.Value()));
            }
            string sql = procedure == "sp_executesql" && parameters.Count > 0 ? Convert.ToString(parameters[0].Value) : procedure;
            var text = new StringBuilder(sql.TrimEnd()).AppendLine();
            foreach (var p in parameters.Skip(procedure == "sp_executesql" ? 2 : 0))
                text.AppendLine("-- " + p.Key + " = " + Show(p.Value));
            Write(text + "GO");
            return Answer(sql, 0xFE);
        }

        private static string Show(object value)
        {
            if (value == null) return "NULL";
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            if (value is string) return "N'" + ((string)value).Replace("'", "''") + "'";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // The answer of the first entry whose phrase the batch holds, ended by a DONE (0xFD) or,
        // for an RPC, DONEPROC (0xFE) token.
        private byte[] Answer(string sql, byte done)
        {
            // A batch whose text matches no entry gets a bare DONE, as if it ran and returned
            // nothing; a real server would run it or report an error.
            Answer answer = Answers.Find(answers, sql);
            if (answer != null && answer.Error != null) return Error(answer.Error, done);
            var w = new TdsWriter();
            byte inner = done == 0xFE ? (byte)0xFF : (byte)0xFD;
            if (answer != null)
                foreach (ResultSet set in answer.Results)
                {
                    Results(w, set);
                    w.Bytes(Done(inner, 0x0011, 0xC1, set.Rows.Count));
                }
            w.Bytes(Done(done, 0, 0, 0));
            return w.ToArray();
        }

        private static byte[] Error(string text, byte done)
        {
            var w = new TdsWriter();
            string server = "standin";
            w.Byte(0xAA);
            w.UShort(4 + 1 + 1 + 2 + text.Length * 2 + 1 + server.Length * 2 + 1 + 4);
            w.Int(50000); w.Byte(1); w.Byte(16);
            w.UShort(text.Length); w.Bytes(Encoding.Unicode.GetBytes(text));
            w.BVarChar(server); w.BVarChar(""); w.Int(1);
            w.Bytes(Done(done, 0x0002, 0, 0));
            return w.ToArray();
        }

        private static byte[] Done(byte token, int status, int command, long rows)
        {
            var w = new TdsWriter();
            w.Byte(token); w.UShort(status); w.UShort(command); w.Long(rows);
            return w.ToArray();
        }

        private static void Results(TdsWriter w, ResultSet set)
        {
            w.Byte(0x81); w.UShort(set.Columns.Count);
            foreach (Column c in set.Columns)
            {
                w.Int(0); w.UShort(0x0001);   // user type; nullable
                switch (c.Type)
                {
                    case "int": w.Byte(0x26); w.Byte(4); break;
                    case "bigint": w.Byte(0x26); w.Byte(8); break;
                    case "float": w.Byte(0x6D); w.Byte(8); break;
                    case "bit": w.Byte(0x68); w.Byte(1); break;
                    case "datetime": w.Byte(0x6F); w.Byte(8); break;
                    case "decimal": w.Byte(0x6A); w.Byte(17); w.Byte(c.Precision); w.Byte(c.Scale); break;
                    // String columns are always announced as nvarchar of 8000 bytes, since the
                    // answers file gives them no length; a real server reports each column's
                    // declared length.
                    default: w.Byte(0xE7); w.UShort(8000); w.Bytes(Collation); break;
                }
                w.BVarChar(c.Name);
            }
            foreach (object[] row in set.Rows)
            {
                w.Byte(0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    object v = row[i];
                    Column c = set.Columns[i];
                    if (v == null)
                    {
                        if (c.Type == "nvarchar") w.UShort(0xFFFF); else w.Byte(0);
                        continue;
                    }
                    switch (c.Type)
                    {
                        case "int": w.Byte(4); w.Int((int)v); break;
                        case "bigint": w.Byte(8); w.Long((long)v); break;
                        case "float": w.Byte(8); w.Bytes(BitConverter.GetBytes((double)v)); break;
                        case "bit": w.Byte(1); w.Byte((byte)((bool)v ? 1 : 0)); break;
                        case "datetime":
                            DateTime d = (DateTime)v;
                            w.Byte(8);
                            w.Int((int)(d.Date - new DateTime(1900, 1, 1)).TotalDays);
                            w.Int((int)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
                            break;
                        case "decimal":
                            decimal m = Math.Round((decimal)v, c.Scale);
                            byte[] magnitude = BigInteger.Abs(new BigInteger(m * (decimal)Math.Pow(10, c.Scale))).ToByteArray();
                            w.Byte(17); w.Byte((byte)(m < 0 ? 0 : 1));
                            w.Bytes(magnitude.Concat(new byte[16]).Take(16).ToArray());
                            break;
                        default:
                            byte[] s = Encoding.Unicode.GetBytes((string)v);
                            w.UShort(s.Length); w.Bytes(s);
                            break;
                    }
                }
            }
        }
    }

    internal class TdsWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        public void Byte(byte b) { stream.WriteByte(b); }
        public void Bytes(byte[] b) { stream.Write(b, 0, b.Length); }
        public void UShort(int v) { Bytes(BitConverter.GetBytes((ushort)v)); }
        public void Int(int v) { Bytes(BitConverter.GetBytes(v)); }
        public void Long(long v) { Bytes(BitConverter.GetBytes(v)); }
        public void BVarChar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public byte[] ToArray() { return stream.ToArray(); }
    }

    /// <summary>Reads RPC parameters: their TYPE_INFO and value, as the client writes them.</summary>
    internal class TdsReader
    {
        private readonly byte[] data;
        private int at;

        public TdsReader(byte[] data, int at) { this.data = data; this.at = at; }

        public bool End { get { return at >= data.Length; } }
        public byte Byte() { return data[at++]; }
        public int UShort() { at += 2; return BitConverter.ToUInt16(data, at - 2); }
        public int Int() { at += 4; return BitConverter.ToInt32(data, at - 4); }
        public byte[] Bytes(int n) { var b = new byte[n]; Array.Copy(data, at, b, 0, n); at += n; return b; }
        public string Chars(int n) { return Encoding.Unicode.GetString(Bytes(n * 2)); }

        public object Value()
        {
            byte type = Byte();
            switch (type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: // INTN, BITN, FLTN, DATETIMN, GUID
                    Byte();
                    return Fixed(type, Bytes(Byte()));
                case 0x6A: case 0x6C: // DECIMALN, NUMERICN
                {
                    Byte(); Byte();
                    byte scale = Byte();
                    byte length = Byte();
                    if (length == 0) return null;
                    bool positive = Byte() == 1;
                    var magnitude = new BigInteger(Bytes(length - 1).Concat(new byte[1]).ToArray());
                    decimal value = (decimal)magnitude / (decimal)Math.Pow(10, scale);
                    return positive ? value : -value;
                }
                case 0xE7: case 0xA7: case 0xEF: case 0xAF: case 0xA5: case 0xAD: // n/var/char, varbinary, binary
                {
                    int max = UShort();
                    bool text = type != 0xA5 && type != 0xAD;
                    if (text) Bytes(5);
                    byte[] bytes = max == 0xFFFF ? Plp() : Short();
                    return bytes == null ? null : Decode(type, bytes);
                }
                case 0x63: case 0x23: // NTEXT, TEXT
                {
                    Int(); Bytes(5);
                    int length = Int();
                    return length == -1 ? null : Decode(type, Bytes(length));
                }
                default:
                    // Parameters of types outside this list, such as date, time, datetime2,
                    // datetimeoffset, money or table-valued ones, end the request with an error
                    // reply, while a real server accepts them.
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
            }
        }

        private byte[] Short()
        {
            int length = UShort();
            return length == 0xFFFF ? null : Bytes(length);
        }

        private byte[] Plp()
        {
            long total = BitConverter.ToInt64(Bytes(8), 0);
            if (total == -1) return null;
            var all = new MemoryStream();
            for (int chunk = Int(); chunk != 0; chunk = Int())
                all.Write(Bytes(chunk), 0, chunk);
            return all.ToArray();
        }

        private static object Decode(byte type, byte[] bytes)
        {
            if (type == 0xE7 || type == 0xEF || type == 0x63) return Encoding.Unicode.GetString(bytes);
            if (type == 0xA7 || type == 0xAF || type == 0x23) return Encoding.GetEncoding(1252).GetString(bytes);
            return "0x" + BitConverter.ToString(bytes).Replace("-", "");
        }

        private static object Fixed(byte type, byte[] b)
        {
            if (b.Length == 0) return null;
            switch (type)
            {
                case 0x26: return b.Length == 1 ? b[0] : b.Length == 2 ? BitConverter.ToInt16(b, 0) : b.Length == 4 ? BitConverter.ToInt32(b, 0) : (object)BitConverter.ToInt64(b, 0);
                case 0x68: return b[0] != 0;
                case 0x6D: return b.Length == 4 ? BitConverter.ToSingle(b, 0) : (object)BitConverter.ToDouble(b, 0);
                case 0x6F:
                    if (b.Length == 4)
                        return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2));
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3));
                default: return new Guid(b);
            }
        }
    }
}
