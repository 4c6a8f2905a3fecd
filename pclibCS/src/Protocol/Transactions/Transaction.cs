/*
 * Each transaction type builds one request message and reads the host's answer. The processor
 * calls Request before sending and Finish when the answer arrives, and it calls Fail on timeouts,
 * drops and local errors. In every case it then hands the transaction to its done callback, and
 * Error, ErrorSource, ErrorCode and ErrorString tell afterwards whether and why it failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using pclibCS.External;

namespace pclibCS.Protocol.Transactions
{
    public enum TransactionErrorSourceType
    {
        /// <summary>
        /// The default; it stays None for a transaction that succeeded, because only Fail sets
        /// ErrorSource.
        /// </summary>
        None,
        /// <summary>The host refused the request.</summary>
        Rejected,
        Timeout,
        Disconnected,
        Local,
    }

    /// <summary>
    /// One request to the host and its answer. Request builds the message; Accept reads a successful answer
    /// (an exception there, or a Fail call, ends the transaction with a local error).
    /// </summary>
    public abstract class Transaction
    {
        public bool Error { get; internal set; }
        public int ErrorCode { get; internal set; }
        public string ErrorString { get; internal set; }
        public TransactionErrorSourceType ErrorSource { get; internal set; }

        /// <summary>
        /// Logout keeps this default, so sending one fails locally with DP_ERROR_GENERAL and the
        /// exception text.
        /// </summary>
        internal virtual Message Request() { throw new NotSupportedException(GetType().Name + " is started by the host"); }
        internal virtual void Accept(Message reply) { }

        /// <summary>
        /// A nonzero host code ends as Rejected with the host's code and text, without calling
        /// Accept; an exception in Accept ends as Local DP_ERROR_GENERAL.
        /// </summary>
        internal void Finish(Message reply)
        {
            if (reply.ErrorCode != 0)
            {
                Fail(TransactionErrorSourceType.Rejected, reply.ErrorCode, reply.ErrorString);
                return;
            }
            try { Accept(reply); }
            catch (Exception e) { Fail(TransactionErrorSourceType.Local, (int)ELnDpErrorCodes.DP_ERROR_GENERAL, e.Message); }
        }

        /// <summary>
        /// Error is never cleared here, so a transaction object that failed once keeps Error true.
        /// </summary>
        internal void Fail(TransactionErrorSourceType source, int code, string text)
        {
            Error = true;
            ErrorSource = source;
            ErrorCode = code;
            ErrorString = text;
        }

        /// <summary>
        /// Arguments are taken as name/value pairs; an odd trailing name is ignored, so Make("x",
        /// "a", "1", "b") sets only a.
        /// </summary>
        internal static Message Make(string kind, params string[] args)
        {
            var m = new Message { Kind = kind };
            for (int i = 0; i + 1 < args.Length; i += 2)
                m.Args[args[i]] = args[i + 1];
            return m;
        }
    }

    /// <summary>Hands the host's protocol version; a version this library does not speak ends it with a local error.</summary>
    public class Version : Transaction
    {
        /// <summary>
        /// Both bounds are inclusive: 50 and 56 are accepted, and 49 or 57 fails.
        /// </summary>
        internal const int MinSupported = 50, MaxSupported = 56;

        public int VersionInt { get; private set; }

        internal override Message Request() { return Make("version"); }

        internal override void Accept(Message reply)
        {
            // A missing version argument makes int.Parse throw, which Finish turns into a Local
            // DP_ERROR_GENERAL.
            VersionInt = int.Parse(reply.Arg("version"));
            if (VersionInt < MinSupported || VersionInt > MaxSupported)
                Fail(TransactionErrorSourceType.Local, (int)ELnDpErrorCodes.DP_ERROR_NOT_SUPPORTED,
                    String.Format("The host's protocol version {0} is not supported (supported {1} to {2}).", VersionInt, MinSupported, MaxSupported));
        }
    }

    public class Auth : Transaction
    {
        readonly Message _request;

        public Auth(string user, string password, ELnDpClientType clientType, ELnDpAuthType authType, string localDescription)
        {
            // Built once in the constructor; the enums go by name, for example "ServiceTool" and
            // "Administrator".
            _request = Make("auth", "user", user, "password", password, "clientType", clientType.ToString(),
                "authType", authType.ToString(), "description", localDescription);
        }

        public string RemoteDescription { get; private set; }

        internal override Message Request() { return _request; }
        /// <summary>
        /// Null when the host's answer has no description.
        /// </summary>
        internal override void Accept(Message reply) { RemoteDescription = reply.Arg("description"); }
    }

    /// <summary>Host-initiated: the session is logged out (another login of the same user).</summary>
    public class Logout : Transaction
    {
    }

    public class SendFile : Transaction
    {
        readonly string _remote, _local;

        public SendFile(string remotePath, string localPath) { _remote = remotePath; _local = localPath; }

        internal override Message Request()
        {
            var m = Make("file.send", "path", _remote);
            // Read when the request is built, so an unreadable file fails in Send as a Local
            // error; files over Chunk report upload progress.
            m.Data = File.ReadAllBytes(_local);
            return m;
        }
    }

    public class RecvFile : Transaction
    {
        readonly string _remote, _local;

        public RecvFile(string remotePath, string localPath) { _remote = remotePath; _local = localPath; }

        internal override Message Request() { return Make("file.recv", "path", _remote); }
        /// <summary>
        /// A write failure here is caught by Finish and ends the transaction as Local.
        /// </summary>
        internal override void Accept(Message reply) { File.WriteAllBytes(_local, reply.Data); }
    }

    /// <summary>Reads all rows of one host table.</summary>
    public class TableRead : Transaction
    {
        readonly string _table;

        public TableRead(string table) { _table = table; }
        public List<Dictionary<string, string>> Rows { get; private set; }

        internal override Message Request() { return Make("table.read", "table", _table); }
        /// <summary>
        /// Rows keeps its default of null unless the answer succeeds and decodes.
        /// </summary>
        internal override void Accept(Message reply) { Rows = Message.DecodeRows(reply.Data); }
    }

    /// <summary>Writes one row (by its "Id" column) of a host table.</summary>
    public class RowWrite : Transaction
    {
        readonly string _table;
        readonly Dictionary<string, string> _row;

        public RowWrite(string table, Dictionary<string, string> row) { _table = table; _row = row; }

        internal override Message Request()
        {
            var m = Make("row.write", "table", _table);
            // The row goes as a one-element list in the same encoding table.read answers use.
            m.Data = Message.EncodeRows(new List<Dictionary<string, string>> { _row });
            return m;
        }
    }

    /// <summary>The first request of a session: the transport is up once the host answers it.</summary>
    class Hello : Transaction
    {
        /// <summary>
        /// Start waits for its answer; an error here makes Start return false.
        /// </summary>
        internal override Message Request() { return Make("hello"); }
    }

    class TunnelOpen : Transaction
    {
        readonly uint _id;

        internal TunnelOpen(uint id) { _id = id; }
        /// <summary>
        /// The id goes as a decimal string.
        /// </summary>
        internal override Message Request() { return Make("tunnel.open", "id", _id.ToString()); }
    }

    class TunnelClose : Transaction
    {
        /// <summary>
        /// It carries no arguments; the tunnel is chosen by the TunnelId that Request sets on the
        /// message.
        /// </summary>
        internal override Message Request() { return Make("tunnel.close"); }
    }
}
