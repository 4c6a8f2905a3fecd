using System;
using System.Collections.Generic;
using pclibCS.External;

namespace pclibCS.Protocol.Transactions
{
    // CONTRACT (to be implemented)
    public enum TransactionErrorSourceType
    {
        None,
        /// <summary>The host refused the request.</summary>
        Rejected,
        Timeout,
        Disconnected,
        Local,
    }

    public abstract class Transaction
    {
        public bool Error { get; internal set; }
        public int ErrorCode { get; internal set; }
        public string ErrorString { get; internal set; }
        public TransactionErrorSourceType ErrorSource { get; internal set; }
    }

    public class Version : Transaction
    {
        public int VersionInt { get; private set; }
    }

    public class Auth : Transaction
    {
        public Auth(string user, string password, ELnDpClientType clientType, ELnDpAuthType authType, string localDescription) { throw new NotImplementedException(); }
        public string RemoteDescription { get; private set; }
    }

    /// <summary>Host-initiated: the session is logged out (another login of the same user).</summary>
    public class Logout : Transaction
    {
    }

    public class SendFile : Transaction
    {
        public SendFile(string remotePath, string localPath) { throw new NotImplementedException(); }
    }

    public class RecvFile : Transaction
    {
        public RecvFile(string remotePath, string localPath) { throw new NotImplementedException(); }
    }

    /// <summary>Reads all rows of one host table.</summary>
    public class TableRead : Transaction
    {
        public TableRead(string table) { throw new NotImplementedException(); }
        public List<Dictionary<string, string>> Rows { get; private set; }
    }

    /// <summary>Writes one row (by its "Id" column) of a host table.</summary>
    public class RowWrite : Transaction
    {
        public RowWrite(string table, Dictionary<string, string> row) { throw new NotImplementedException(); }
    }
}
