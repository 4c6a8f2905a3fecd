// Stand-in for the statistics server that the MileFen client reports to. HTTP on 127.0.0.1; speaks the
// client's protocol: a cid for a plain request, a temporary cid + challenge and then AES packets keyed by
// MD5(key + cid + counter) for a secured client; answers {"id":"0"} (112 for a cid it never handed out) and writes
// every record it receives to its output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace StatsServer
{
    public class Server : IDisposable
    {
        enum Mode { Plain, NoCid, TempCid, Cid }

        readonly TcpListener _listener;
        readonly string _key;
        readonly TextWriter _out;
        readonly Dictionary<string, int> _cids = new Dictionary<string, int>();        // cid -> security counter
        readonly Dictionary<string, string> _temps = new Dictionary<string, string>(); // temporary cid -> challenge
        readonly Random _random = new Random();
        readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public Server(int port, string key, TextWriter output)
        {
            _key = key;
            _out = output;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public void Dispose() { _listener.Stop(); }

        static void Main(string[] args)
        {
            if (args.Length < 1) { Console.Error.WriteLine("usage: StatsServer port [key]"); Environment.Exit(2); }
            Server server = new Server(int.Parse(args[0]), args.Length > 1 ? args[1] : null, Console.Out);
            Console.WriteLine("StatsServer listening on http://127.0.0.1:{0}/{1}", server.Port, args.Length > 1 ? " (secured packets accepted)" : "");
            Thread.Sleep(Timeout.Infinite);
        }

        void Accept()
        {
            try {
                while (true) {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            } catch (SocketException) { } catch (ObjectDisposedException) { }
        }

        // HTTP/1.1 with keep-alive: one POST after another on the same connection.
        void Serve(TcpClient client)
        {
            try {
                using (client)
                using (NetworkStream stream = client.GetStream()) {
                    string head;
                    while ((head = ReadHead(stream)) != null) {
                        if ("100-continue".Equals(Header(head, "Expect"), StringComparison.OrdinalIgnoreCase))
                            Send(stream, "HTTP/1.1 100 Continue\r\n\r\n", null);
                        byte[] body = new byte[int.Parse(Header(head, "Content-Length") ?? "0")];
                        for (int n = 0, r; n < body.Length; n += r)
                            if ((r = stream.Read(body, n, body.Length - n)) <= 0) return;
                        string type = Header(head, "Content-Type") ?? "";
                        byte[] answer;
                        lock (this)
                            answer = type.StartsWith("application/octet-stream") ? Secured(body) : Plain(type, body);
                        string status = answer == null ? "400 Bad Request" : "200 OK";
                        answer = answer ?? new byte[0];
                        Send(stream, "HTTP/1.1 " + status + "\r\nContent-Type: " + (type.StartsWith("application/") ? type : "text/plain")
                            + "\r\nContent-Length: " + answer.Length + "\r\n\r\n", answer);
                    }
                }
            } catch (IOException) { } catch (SocketException) { }
        }

        static string ReadHead(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0) {
                head.Append((char)b);
                if (head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n") return head.ToString();
            }
            return null;
        }

        static string Header(string head, string name)
        {
            foreach (string line in head.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                if (line.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase)) return line.Substring(name.Length + 1).Trim();
            return null;
        }

        static void Send(Stream stream, string head, byte[] body)
        {
            byte[] h = Encoding.ASCII.GetBytes(head);
            stream.Write(h, 0, h.Length);
            if (body != null) stream.Write(body, 0, body.Length);
        }

        void Out(string line)
        {
            _out.WriteLine(line);
            _out.Flush();
        }

        // A plain JSON request or packet; text/plain is the client's copy of a packet the server refused before.
        byte[] Plain(string type, byte[] body)
        {
            string text = Encoding.UTF8.GetString(body);
            if (type.StartsWith("text/plain")) {
                Out("plain text " + text);
                return new byte[0];
            }
            string answer = Packet(text, null, Mode.Plain);
            return answer == null ? null : Encoding.UTF8.GetBytes(answer);
        }

        // Secured packet: u16 error, u16 apid length, u16 cid length, u32 packet length, encrypted MD5 (16), apid, cid,
        // encrypted packet; the answer has the same layout under the same key.
        byte[] Secured(byte[] body)
        {
            byte[] error = new byte[26];
            error[0] = 1;
            if (_key == null || body.Length < 26) return error;
            int apLen = Num(body, 2, 2), cidLen = Num(body, 4, 2), len = Num(body, 6, 4), off = 26 + apLen + cidLen;
            if (off > body.Length || body.Length - off < len || (body.Length - off) % 16 != 0) return error;
            string cid = cidLen == 0 ? null : Encoding.ASCII.GetString(body, 26 + apLen, cidLen), counter;
            int n = 0;
            Mode mode;
            if (cid == null) { mode = Mode.NoCid; counter = "0"; }
            else if (_temps.TryGetValue(cid, out counter)) { mode = Mode.TempCid; _temps.Remove(cid); }
            else if (_cids.TryGetValue(cid, out n)) { mode = Mode.Cid; counter = n.ToString("x"); }
            else { Out("refused secured packet: unknown cid " + cid); return error; }
            using (MD5 md5 = MD5.Create())
            using (RijndaelManaged rm = new RijndaelManaged()) {
                rm.Mode = CipherMode.CBC;
                rm.Padding = PaddingMode.Zeros;
                rm.KeySize = 128;
                rm.BlockSize = 128;
                rm.Key = rm.IV = md5.ComputeHash(Encoding.ASCII.GetBytes(_key + (cid ?? "ffffffff") + counter));
                byte[] data = rm.CreateDecryptor().TransformFinalBlock(body, off, body.Length - off);
                byte[] sum = rm.CreateDecryptor().TransformFinalBlock(body, 10, 16);
                if (!md5.ComputeHash(data, 0, len).SequenceEqual(sum)) {
                    Out("refused secured packet: does not decrypt with the key (cid " + (cid ?? "none") + ")");
                    return error;
                }
                string answer = Packet(Encoding.ASCII.GetString(data, 0, len), cid, mode);
                if (answer == null) return error;
                if (mode == Mode.Cid) _cids[cid] = n + 1;
                byte[] plain = Encoding.UTF8.GetBytes(answer);
                sum = rm.CreateEncryptor().TransformFinalBlock(md5.ComputeHash(plain), 0, 16);
                data = rm.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                byte[] res = new byte[off + data.Length];
                Buffer.BlockCopy(body, 2, res, 2, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(plain.Length), 0, res, 6, 4);
                Buffer.BlockCopy(sum, 0, res, 10, 16);
                Buffer.BlockCopy(body, 26, res, 26, apLen + cidLen);
                Buffer.BlockCopy(data, 0, res, off, data.Length);
                return res;
            }
        }

        static int Num(byte[] b, int pos, int len)
        {
            int res = 0;
            for (int i = 0; i < len; i++) res |= b[pos + i] << (i * 8);
            return res;
        }

        // {"headers":{...},"cidRequest":{...}} asks for a cid; {"headers":{...,"cid":...},"<type>":[{record},...],...}
        // carries records. Returns the JSON answer, or null for a request the server does not take.
        string Packet(string text, string cid, Mode mode)
        {
            Dictionary<string, object> packet, headers;
            try { packet = _json.DeserializeObject(text) as Dictionary<string, object>; } catch (ArgumentException) { packet = null; }
            object o = null;
            if (packet == null || !packet.TryGetValue("headers", out o) || (headers = o as Dictionary<string, object>) == null) {
                Out("bad request " + text);
                return null;
            }
            string tid = headers.TryGetValue("tid", out o) ? o as string : null;
            if (packet.TryGetValue("cidRequest", out o)) {
                bool temp = o is Dictionary<string, object> && ((Dictionary<string, object>)o).ContainsKey("isTemp");
                if (temp != (mode == Mode.NoCid) || mode == Mode.Cid) {
                    Out("bad cid request " + text);
                    return null;
                }
                string newCid = _random.Next(0x10000000, int.MaxValue).ToString("x");
                if (temp) {
                    string challenge = _random.Next(1, int.MaxValue).ToString("x");
                    _temps[newCid] = challenge;
                    Out("temporary cid " + newCid + " challenge " + challenge + " to " + tid);
                    return "{\"cid\":\"" + newCid + "\",\"challenge\":\"" + challenge + "\"}";
                }
                _cids[newCid] = 0;
                Out("cid " + newCid + " to " + tid + (mode == Mode.Plain ? " (plain)" : " (secured, temporary cid " + cid + ")"));
                return "{\"cid\":\"" + newCid + "\"}";
            }
            string packetCid = headers.TryGetValue("cid", out o) ? o as string : null;
            if (packetCid == null || !_cids.ContainsKey(packetCid) || (mode != Mode.Plain && packetCid != cid)) {
                Out("refused packet: unknown cid " + packetCid + " (112)");
                return "{\"id\":\"112\"}";
            }
            Out("packet " + (mode == Mode.Plain ? "plain" : "secured") + " bytes=" + text.Length + " headers: " + Pairs(headers));
            foreach (KeyValuePair<string, object> kind in packet)
                if (kind.Value is object[])
                    foreach (object record in (object[])kind.Value)
                        Out("  " + kind.Key + ": " + Pairs(record as Dictionary<string, object>));
            return "{\"id\":\"0\"}";
        }

        static string Pairs(Dictionary<string, object> values)
        {
            return values == null ? "" : string.Join(" ", values.Select(kv => kv.Key + "=" + (kv.Value ?? "null")));
        }
    }
}
