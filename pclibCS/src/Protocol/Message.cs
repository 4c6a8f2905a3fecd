using System.Collections.Generic;
using System.IO;
using System.Text;

namespace pclibCS.Protocol
{
    /// <summary>
    /// One message on the wire, shared by the client and the host. Framing: a little-endian int32
    /// byte count, then Id, IsReply, Kind, TunnelId, ErrorCode, ErrorString, Args and Data.
    /// Client requests count Id up from 1; the host's own transactions (logout) use negative ids.
    /// Kinds: hello, keepalive, version, auth, logout, table.read, row.write, tunnel.open,
    /// tunnel.close, file.send, file.recv.
    /// </summary>
    public class Message
    {
        public int Id;
        public bool IsReply;
        public string Kind = "";
        public uint TunnelId;
        public int ErrorCode;
        public string ErrorString = "";
        public Dictionary<string, string> Args = new Dictionary<string, string>();
        public byte[] Data = new byte[0];

        public string Arg(string name)
        {
            string v;
            return Args.TryGetValue(name, out v) ? v : null;
        }

        public Message Reply(int errorCode = 0, string errorString = "")
        {
            return new Message { Id = Id, IsReply = true, Kind = Kind, TunnelId = TunnelId, ErrorCode = errorCode, ErrorString = errorString ?? "" };
        }

        /// <summary>Frames bigger than this are written and read in pieces of this size, with progress.</summary>
        internal const int Chunk = 65536;

        public static void Write(Stream stream, Message m)
        {
            Write(stream, m, null);
        }

        /// <summary>
        /// progress gets (bytes written, frame size) after each piece.
        /// </summary>
        internal static void Write(Stream stream, Message m, System.Action<int, int> progress)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms, Encoding.UTF8);
            w.Write(m.Id);
            w.Write(m.IsReply);
            w.Write(m.Kind ?? "");
            w.Write(m.TunnelId);
            w.Write(m.ErrorCode);
            w.Write(m.ErrorString ?? "");
            w.Write(m.Args.Count);
            foreach (var kv in m.Args)
            {
                w.Write(kv.Key);
                w.Write(kv.Value ?? "");
            }
            w.Write(m.Data.Length);
            w.Write(m.Data);
            w.Flush();

            var body = ms.ToArray();
            var frame = new byte[4 + body.Length];
            frame[0] = (byte)body.Length;
            frame[1] = (byte)(body.Length >> 8);
            frame[2] = (byte)(body.Length >> 16);
            frame[3] = (byte)(body.Length >> 24);
            body.CopyTo(frame, 4);
            lock (stream)
            {
                for (int done = 0; done < frame.Length; )
                {
                    int n = System.Math.Min(Chunk, frame.Length - done);
                    stream.Write(frame, done, n);
                    done += n;
                    if (progress != null)
                        progress(done, frame.Length);
                }
                stream.Flush();
            }
        }

        /// <summary>
        /// Returns null when the stream ends.
        /// </summary>
        public static Message Read(Stream stream)
        {
            return Read(stream, null);
        }

        /// <summary>
        /// progress gets (message Id, bytes read, body size) while a body bigger than Chunk arrives.
        /// </summary>
        internal static Message Read(Stream stream, System.Action<int, int, int> progress)
        {
            var head = ReadExactly(stream, 4, null);
            if (head == null)
                return null;
            var body = ReadExactly(stream, head[0] | head[1] << 8 | head[2] << 16 | head[3] << 24, progress);
            if (body == null)
                return null;

            var r = new BinaryReader(new MemoryStream(body), Encoding.UTF8);
            var m = new Message();
            m.Id = r.ReadInt32();
            m.IsReply = r.ReadBoolean();
            m.Kind = r.ReadString();
            m.TunnelId = r.ReadUInt32();
            m.ErrorCode = r.ReadInt32();
            m.ErrorString = r.ReadString();
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++)
                m.Args[r.ReadString()] = r.ReadString();
            m.Data = r.ReadBytes(r.ReadInt32());
            return m;
        }

        static byte[] ReadExactly(Stream stream, int count, System.Action<int, int, int> progress)
        {
            var buf = new byte[count];
            int done = 0;
            while (done < count)
            {
                int n = stream.Read(buf, done, System.Math.Min(Chunk, count - done));
                if (n <= 0)
                    return null;
                done += n;
                if (progress != null && count > Chunk && done >= 4)
                    progress(System.BitConverter.ToInt32(buf, 0), done, count);
            }
            return buf;
        }

        /// <summary>
        /// Table rows (column name to value) as carried in Data of table.read and row.write.
        /// </summary>
        public static byte[] EncodeRows(IList<Dictionary<string, string>> rows)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms, Encoding.UTF8);
            w.Write(rows.Count);
            foreach (var row in rows)
            {
                w.Write(row.Count);
                foreach (var kv in row)
                {
                    w.Write(kv.Key);
                    w.Write(kv.Value ?? "");
                }
            }
            w.Flush();
            return ms.ToArray();
        }

        public static List<Dictionary<string, string>> DecodeRows(byte[] data)
        {
            var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
            var rows = new List<Dictionary<string, string>>();
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                var row = new Dictionary<string, string>();
                int c = r.ReadInt32();
                for (int k = 0; k < c; k++)
                    row[r.ReadString()] = r.ReadString();
                rows.Add(row);
            }
            return rows;
        }
    }
}
