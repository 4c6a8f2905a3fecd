// Stand-in for the lift server the tools log in to, and the intercoms behind it: answers pclibCS's
// messages from the files of its data folder (host.config, tables/*.txt, intercoms/<Id>/...).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using pclibCS.External;
using pclibCS.Protocol;

namespace LnHost
{
    public class Host
    {
        readonly string _dir;
        readonly int _version;
        readonly List<Session> _sessions = new List<Session>();
        readonly object _files = new object();
        TcpListener _listener;
        int _sessionCount, _serverIds;

        class Session
        {
            public int No;
            public TcpClient Client;
            public Stream Stream;
            public string User;
            public bool LoggedOut;
            /// <summary>Open tunnels: intercom Id to the selected camera module.</summary>
            public Dictionary<uint, int> Tunnels = new Dictionary<uint, int>();
        }

        public Host(string dataDir, int protocolVersion)
        {
            _dir = dataDir;
            _version = protocolVersion;
        }

        /// <summary>Listens on 127.0.0.1:port (0 = a free port) and returns the port.</summary>
        public int Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            return ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        /// <summary>Stops listening and drops every connection.</summary>
        public void Stop()
        {
            _listener.Stop();
            lock (_sessions)
                foreach (var s in _sessions)
                    s.Client.Close();
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    var c = _listener.AcceptTcpClient();
                    var s = new Session { No = Interlocked.Increment(ref _sessionCount), Client = c, Stream = c.GetStream() };
                    lock (_sessions)
                        _sessions.Add(s);
                    Log(s, "connected");
                    new Thread(() => Serve(s)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // stopped
            }
        }

        void Serve(Session s)
        {
            try
            {
                Message m;
                while ((m = Message.Read(s.Stream)) != null)
                {
                    if (m.IsReply)
                    {
                        Log(s, m.Kind + " answered");
                        continue;
                    }
                    if (s.LoggedOut)
                        continue;
                    Message r;
                    try
                    {
                        r = Handle(s, m);
                    }
                    catch (Exception e)
                    {
                        r = m.Reply((int)ELnDpErrorCodes.DP_ERROR_GENERAL, e.Message);
                    }
                    Log(s, m.Kind + string.Concat(m.Args.Where(a => a.Key != "password").Select(a => " " + a.Key + "=" + a.Value))
                        + (m.TunnelId != 0 ? " tunnel=" + m.TunnelId : "")
                        + " -> " + (r.ErrorCode == 0 ? "ok" : (ELnDpErrorCodes)r.ErrorCode + " " + r.ErrorString));
                    Message.Write(s.Stream, r);
                }
            }
            catch (Exception)
            {
                // the connection ended
            }
            lock (_sessions)
                _sessions.Remove(s);
            s.Client.Close();
            Log(s, "closed");
        }

        Message Handle(Session s, Message m)
        {
            var r = m.Reply();
            switch (m.Kind)
            {
                case "hello":
                case "keepalive":
                    return r;
                case "version":
                    r.Args["version"] = _version.ToString();
                    return r;
                case "auth":
                    return Auth(s, m);
            }
            if (s.User == null)
                return Err(m, ELnDpErrorCodes.DP_ERROR_AUTH_FAILED, "Not logged in.");

            switch (m.Kind)
            {
                case "table.read":
                    lock (_files)
                    {
                        var rows = ReadTable(m.Arg("table"));
                        if (rows == null)
                            return Err(m, ELnDpErrorCodes.DP_ERROR_NOT_FOUND, "No table " + m.Arg("table") + ".");
                        r.Data = Message.EncodeRows(rows);
                        return r;
                    }
                case "row.write":
                    return WriteRow(m);
                case "tunnel.open":
                    uint id;
                    if (!uint.TryParse(m.Arg("id"), out id) || State(id, "online") != "1")
                        return Err(m, ELnDpErrorCodes.DP_ERROR_DISCONNECTED, "Intercom " + m.Arg("id") + " is not connected.");
                    s.Tunnels[id] = 0;
                    return r;
                case "tunnel.close":
                    s.Tunnels.Remove(m.TunnelId);
                    return r;
                case "file.send":
                case "file.recv":
                    return Transfer(s, m);
            }
            return Err(m, ELnDpErrorCodes.DP_ERROR_NOT_SUPPORTED, "Not supported: " + m.Kind);
        }

        Message Auth(Session s, Message m)
        {
            var config = ReadKeyValues(Path.Combine(_dir, "host.config"));
            string password;
            if (!config.TryGetValue("user." + m.Arg("user"), out password) || password != m.Arg("password"))
                return Err(m, ELnDpErrorCodes.DP_ERROR_AUTH_FAILED, "Wrong user name or password.");
            s.User = m.Arg("user");

            List<Session> others;
            lock (_sessions)
                others = _sessions.Where(o => o != s && o.User == s.User && !o.LoggedOut).ToList();
            foreach (var o in others)
                Logout(o);

            var r = m.Reply();
            string description;
            r.Args["description"] = config.TryGetValue("description", out description) ? description : "";
            return r;
        }

        /// <summary>A second login of the same user: the first session gets a logout, then its connection ends.</summary>
        void Logout(Session s)
        {
            s.LoggedOut = true;
            Log(s, "logout (" + s.User + " logged in again)");
            try
            {
                Message.Write(s.Stream, new Message { Id = -Interlocked.Increment(ref _serverIds), Kind = "logout" });
                // Ends the sending side only, so the client reads the logout before the end and its
                // answer is not refused; the client's close then ends Serve.
                s.Client.Client.Shutdown(SocketShutdown.Send);
            }
            catch (Exception)
            {
                s.Client.Close();
            }
        }

        Message WriteRow(Message m)
        {
            var row = Message.DecodeRows(m.Data).Single();
            string id;
            if (!row.TryGetValue("Id", out id) || id == "")
                return Err(m, ELnDpErrorCodes.DP_ERROR_INVALID_VALUE, "A row without an Id value is refused.");
            lock (_files)
            {
                var rows = ReadTable(m.Arg("table"));
                if (rows == null)
                    return Err(m, ELnDpErrorCodes.DP_ERROR_NOT_FOUND, "No table " + m.Arg("table") + ".");
                int i = rows.FindIndex(x => x.ContainsKey("Id") && x["Id"] == id);
                if (i < 0)
                    rows.Add(row);
                else
                    rows[i] = row;

                var columns = new List<string>(File.ReadLines(TablePath(m.Arg("table"))).First().Split('\t'));
                columns.AddRange(row.Keys.Where(k => !columns.Contains(k)));
                var lines = new List<string> { string.Join("\t", columns) };
                lines.AddRange(rows.Select(x => string.Join("\t", columns.Select(c => x.ContainsKey(c) ? x[c] : ""))));
                File.WriteAllLines(TablePath(m.Arg("table")), lines);
            }
            return m.Reply();
        }

        /// <summary>file.send and file.recv inside a tunnel; the intercom knows the one file /proc/camera.</summary>
        Message Transfer(Session s, Message m)
        {
            int module;
            if (!s.Tunnels.TryGetValue(m.TunnelId, out module))
                return Err(m, ELnDpErrorCodes.DP_ERROR_TUNNEL_NOT_OPENED, "No tunnel is open to this intercom.");
            if (State(m.TunnelId, "busy") == "1")
                return Err(m, ELnDpErrorCodes.DP_ERROR_CANCELED, "The intercom is busy.");
            if (m.Arg("path") != "/proc/camera")
                return Err(m, ELnDpErrorCodes.DP_ERROR_NOT_FOUND, "No file " + m.Arg("path") + ".");

            if (m.Kind == "file.send")
            {
                if (!int.TryParse(Encoding.UTF8.GetString(m.Data).Trim(), out module) || module < 0)
                    return Err(m, ELnDpErrorCodes.DP_ERROR_INVALID_VALUE, "Not a camera module number.");
                s.Tunnels[m.TunnelId] = module;
                return m.Reply();
            }

            if (State(m.TunnelId, "rescue") != "1")
                return Err(m, ELnDpErrorCodes.DP_ERROR_SAVING_IMAGE_ONLY_IN_BREAK_IN, "The camera image can be read only during a rescue.");
            var dir = Path.Combine(_dir, "intercoms", m.TunnelId.ToString(), "camera", module.ToString());
            if (!Directory.Exists(dir))
                return Err(m, ELnDpErrorCodes.DP_ERROR_DIRECTORY_NOT_FOUND, "No camera module " + module + ".");
            var image = Path.Combine(dir, "image.jpg");
            if (!File.Exists(image))
                return Err(m, ELnDpErrorCodes.DP_ERROR_CANNOT_OPEN_FILE, "The camera gives no image.");
            var r = m.Reply();
            r.Data = File.ReadAllBytes(image);
            return r;
        }

        string TablePath(string table)
        {
            return Path.Combine(_dir, "tables", table + ".txt");
        }

        /// <summary>Rows of a tab-separated table file (first line the column names); null when there is none.</summary>
        List<Dictionary<string, string>> ReadTable(string table)
        {
            var path = TablePath(table);
            if (!File.Exists(path))
                return null;
            var lines = File.ReadAllLines(path).Where(l => l != "").ToList();
            var columns = lines[0].Split('\t');
            return lines.Skip(1).Select(l =>
            {
                var values = l.Split('\t');
                var row = new Dictionary<string, string>();
                for (int i = 0; i < columns.Length; i++)
                    row[columns[i]] = i < values.Length ? values[i] : "";
                return row;
            }).ToList();
        }

        /// <summary>A value of intercoms/id/state.txt; null when the intercom has no folder.</summary>
        string State(uint id, string key)
        {
            string v;
            return ReadKeyValues(Path.Combine(_dir, "intercoms", id.ToString(), "state.txt")).TryGetValue(key, out v) ? v : null;
        }

        static Dictionary<string, string> ReadKeyValues(string path)
        {
            var d = new Dictionary<string, string>();
            if (File.Exists(path))
                foreach (var line in File.ReadAllLines(path))
                {
                    int i = line.IndexOf('=');
                    if (i > 0)
                        d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
            return d;
        }

        static Message Err(Message m, ELnDpErrorCodes code, string text)
        {
            return m.Reply((int)code, text);
        }

        static void Log(Session s, string text)
        {
            Console.WriteLine("[{0:HH:mm:ss.fff}] session {1}: {2}", DateTime.Now, s.No, text);
        }
    }
}
