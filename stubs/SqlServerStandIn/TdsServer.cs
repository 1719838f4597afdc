// Stand-in for SQL Server: the TDS 7.4 listener and sessions (PRELOGIN without TLS, LOGIN7, SQL batch,
// RPC, bulk load, attention), as System.Data.SqlClient speaks them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>A plain stand-in of SQL Server on 127.0.0.1 that keeps its data in a SQLite file.</summary>
    public sealed class TdsServer : IDisposable
    {
        private readonly Socket m_listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        private readonly SqlEngine m_engine;
        private readonly List<Socket> m_clients = new List<Socket>();

        public TdsServer(int port, string sqliteFile)
        {
            m_engine = new SqlEngine(sqliteFile);
            m_listener.Bind(new IPEndPoint(IPAddress.Loopback, port));
        }

        public int Port
        {
            get { return ((IPEndPoint)m_listener.LocalEndPoint).Port; }
        }

        public void Start()
        {
            m_listener.Listen(64);
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            m_listener.Close();
            lock (m_clients) m_clients.ForEach(s => s.Close());
            m_engine.Dispose();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    Socket s = m_listener.Accept();
                    lock (m_clients) m_clients.Add(s);
                    s.NoDelay = true;
                    new Thread(() => Serve(s)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // the listener was closed
            }
        }

        private void Serve(Socket socket)
        {
            try
            {
                using (NetworkStream ns = new NetworkStream(socket, true))
                {
                    new Session(ns, m_engine).Run();
                }
            }
            catch (Exception)
            {
                // the client went away
            }
            lock (m_clients) m_clients.Remove(socket);
        }
    }

    /// <summary>One client connection: reads TDS messages and answers them.</summary>
    internal sealed class Session
    {
        private readonly Stream m_stream;
        private readonly SqlEngine m_engine;
        private int m_packetSize = 4096;
        public string BulkTable;

        public Session(Stream stream, SqlEngine engine)
        {
            m_stream = stream;
            m_engine = engine;
        }

        public void Run()
        {
            byte type;
            for (byte[] msg = Read(out type); msg != null; msg = Read(out type))
            {
                TdsWriter w = new TdsWriter();
                int size = m_packetSize;
                switch (type)
                {
                    case 0x12: PreLogin(w); break;
                    case 0x10: size = Login(msg, w); break;
                    case 0x01: Batch(msg, w); break;
                    case 0x03: Rpc(msg, w); break;
                    case 0x07: Guard(w, 0xFD, () => m_engine.BulkLoad(this, msg, w)); break;
                    // An attention is acknowledged at once and nothing is cancelled, unlike SQL
                    // Server, which stops the running request; each request here is answered in
                    // full before the next message is read.
                    case 0x06: w.Done(0xFD, 0x20, 0); break;
                    default: w.Done(0xFD, 0, 0); break;
                }
                Send(w.Stream.ToArray());
                m_packetSize = size;
            }
        }

        private void PreLogin(TdsWriter w)
        {
            // VERSION, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT, MARS; option headers are big-endian.
            byte[] head = { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF };
            w.W.Write(head);
            w.W.Write(new byte[] { 13, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 });
        }

        /// <summary>
        /// Any login is accepted: the user name and password are never read, where SQL Server
        /// rejects bad credentials with error 18456, and the requested packet size is taken with no
        /// range check.
        /// </summary>
        private int Login(byte[] p, TdsWriter w)
        {
            int size = BitConverter.ToInt32(p, 8);
            string db = Encoding.Unicode.GetString(p, BitConverter.ToUInt16(p, 68), 2 * BitConverter.ToUInt16(p, 70));
            w.EnvChange(1, db, "master");
            // ENVCHANGE SQL collation, then LOGINACK for TDS 7.4 (74000004) from a version 13.0 server
            w.W.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0, 0xAD, 16, 0, 1, 0x74, 0, 0, 4 });
            w.BVarChar("SQL");
            w.W.Write(new byte[] { 13, 0, 0x07, 0xD0 });
            w.EnvChange(4, size.ToString(), "4096");
            w.Done(0xFD, 0, 0);
            return size;
        }

        private static BinaryReader SkipHeaders(byte[] msg)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(msg));
            r.BaseStream.Position = r.ReadInt32();
            return r;
        }

        private void Batch(byte[] msg, TdsWriter w)
        {
            BinaryReader r = SkipHeaders(msg);
            string sql = Encoding.Unicode.GetString(msg, (int)r.BaseStream.Position, msg.Length - (int)r.BaseStream.Position);
            Guard(w, 0xFD, () => m_engine.Exec(this, sql, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), w, 0xFD));
        }

        private void Rpc(byte[] msg, TdsWriter w)
        {
            BinaryReader r = SkipHeaders(msg);
            int len = r.ReadUInt16();
            string proc = len == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : Encoding.Unicode.GetString(r.ReadBytes(2 * len));
            r.ReadUInt16();
            List<object> values = new List<object>();
            Dictionary<string, object> named = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (r.BaseStream.Position < msg.Length)
            {
                int n = r.ReadByte();
                if (n >= 0xFE) break;
                string name = Encoding.Unicode.GetString(r.ReadBytes(2 * n));
                r.ReadByte();
                object v = TdsType.Read(r).ReadValue(r);
                values.Add(v);
                if (name.Length > 0) named[name] = TdsType.ToDb(v);
            }
            proc = proc.Substring(proc.LastIndexOf('.') + 1).Trim('[', ']').ToLowerInvariant();
            Guard(w, 0xFE, () =>
            {
                if (proc == "sp_executesql")
                {
                    m_engine.Exec(this, (string)values[0], named, w, 0xFF);
                }
                else if (proc == "sp_rename")
                {
                    m_engine.Rename((string)named.GetValueOrDefault("@objname", values[0]), (string)named.GetValueOrDefault("@newname", values[1]));
                }
                else
                {
                    // Only sp_executesql and sp_rename run; any other procedure, including those
                    // SQL Server knows by ID such as sp_prepare, fails here with error 2812.
                    throw new SqlError(2812, String.Format("Could not find stored procedure '{0}'.", proc));
                }
                w.W.Write((byte)0x79);
                w.W.Write(0);
            });
        }

        /// <summary>Runs a request; a failure becomes an ERROR token; always ends with the final DONE.</summary>
        private static void Guard(TdsWriter w, byte done, Action action)
        {
            int status = 0;
            try
            {
                action();
            }
            catch (Exception e)
            {
                SqlError se = e as SqlError;
                w.Error(se != null ? se.Number : 50000, e.Message);
                status = 2;
            }
            w.Done(done, status, 0);
        }

        private byte[] Read(out byte type)
        {
            MemoryStream ms = new MemoryStream();
            byte[] h = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadFull(h)) return null;
                if (ms.Length == 0) type = h[0];
                byte[] b = new byte[(h[2] << 8 | h[3]) - 8];
                if (!ReadFull(b)) return null;
                ms.Write(b);
                if ((h[1] & 1) != 0) return ms.ToArray();
            }
        }

        private bool ReadFull(byte[] b)
        {
            for (int off = 0, n; off < b.Length; off += n)
            {
                n = m_stream.Read(b, off, b.Length - off);
                if (n <= 0) return false;
            }
            return true;
        }

        private void Send(byte[] data)
        {
            int max = m_packetSize - 8, off = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(max, data.Length - off);
                byte[] p = new byte[n + 8];
                p[0] = 4;
                p[1] = (byte)(off + n >= data.Length ? 1 : 0);
                p[2] = (byte)((n + 8) >> 8);
                p[3] = (byte)(n + 8);
                p[6] = id++;
                Array.Copy(data, off, p, 8, n);
                m_stream.Write(p, 0, p.Length);
                off += n;
            }
            while (off < data.Length);
        }
    }

    /// <summary>A statement failure sent back as an ERROR token.</summary>
    internal sealed class SqlError : Exception
    {
        public readonly int Number;

        public SqlError(int number, string message) : base(message)
        {
            Number = number;
        }
    }
}
