using System;
using System.Collections.Generic;

namespace pclibCS.Protocol.Transactions
{
    // CONTRACT (to be implemented)
    public delegate void TransactionCollCompletedHandler(TransactionCollBase sender);
    public delegate void TransactionCompletedHandler(Transaction tr, bool ok, TransactionErrorSourceType errorSource);
    public delegate void TransactionStartedHandler(Transaction tr);
    public delegate void TransactionCollProgressHandler(TransactionCollBase sender, int progressTotal);

    public abstract class TransactionCollBase
    {
        /// <summary>The processor every transaction goes through.</summary>
        public static DpProtocol _processor;

        public bool Success { get; protected set; }
        public List<Transaction> Transactions { get; private set; }
    }

    /// <summary>
    /// Runs its transactions one after another (through Tunnel when set); with stopOnError the
    /// first failure ends it. completed runs once at the end.
    /// </summary>
    public class Sequence : TransactionCollBase
    {
        public Sequence(bool stopOnError, TransactionCollCompletedHandler completed) { throw new NotImplementedException(); }
        public Sequence(bool stopOnError, TransactionCollCompletedHandler completed, TransactionCompletedHandler transactionCompleted,
            TransactionStartedHandler transactionStarted, TransactionCollProgressHandler progress) { throw new NotImplementedException(); }

        public string BusyString { get; set; }
        public Tunnel Tunnel { get; set; }
        public void Add(Transaction transaction) { throw new NotImplementedException(); }
        public void Start() { throw new NotImplementedException(); }
    }
}
