/*
 * Groups transactions for the processor: a Sequence holds its handlers and options, and Start
 * hands it to the shared static processor. The processor runs the transactions in order, then sets
 * Success and calls Completed.
 */
using System.Collections.Generic;

namespace pclibCS.Protocol.Transactions
{
    public delegate void TransactionCollCompletedHandler(TransactionCollBase sender);
    public delegate void TransactionCompletedHandler(Transaction tr, bool ok, TransactionErrorSourceType errorSource);
    public delegate void TransactionStartedHandler(Transaction tr);
    public delegate void TransactionCollProgressHandler(TransactionCollBase sender, int progressTotal);

    /// <summary>
    /// _processor must be set before any Start, because Start calls it directly.
    /// </summary>
    public abstract class TransactionCollBase
    {
        /// <summary>The processor every transaction goes through.</summary>
        public static DpProtocol _processor;

        protected TransactionCollBase()
        {
            Transactions = new List<Transaction>();
        }

        /// <summary>
        /// False until the sequence ends; then true only if no transaction failed.
        /// </summary>
        public bool Success { get; protected set; }
        public List<Transaction> Transactions { get; private set; }
    }

    /// <summary>
    /// Runs its transactions one after another (through Tunnel when set); with stopOnError the
    /// first failure ends it. completed runs once at the end. progress gets the percentage of the
    /// whole sequence done (transfers count by their bytes).
    /// </summary>
    public class Sequence : TransactionCollBase
    {
        internal readonly bool StopOnError;
        internal readonly TransactionCollCompletedHandler Completed;
        internal readonly TransactionCompletedHandler TransactionCompleted;
        internal readonly TransactionStartedHandler TransactionStarted;
        /// <summary>
        /// Called with the whole sequence's percentage, from 0 at Begin up to 100 after the last
        /// transaction.
        /// </summary>
        internal readonly TransactionCollProgressHandler Progress;

        public Sequence(bool stopOnError, TransactionCollCompletedHandler completed)
            : this(stopOnError, completed, null, null, null)
        {
        }

        public Sequence(bool stopOnError, TransactionCollCompletedHandler completed, TransactionCompletedHandler transactionCompleted,
            TransactionStartedHandler transactionStarted, TransactionCollProgressHandler progress)
        {
            StopOnError = stopOnError;
            Completed = completed;
            TransactionCompleted = transactionCompleted;
            TransactionStarted = transactionStarted;
            Progress = progress;
        }

        /// <summary>
        /// Passed with IsBusyChanged(true); read once when the sequence begins.
        /// </summary>
        public string BusyString { get; set; }
        /// <summary>
        /// When set, its Id goes as TunnelId on every request of this sequence; otherwise 0 is
        /// sent.
        /// </summary>
        public Tunnel Tunnel { get; set; }

        public void Add(Transaction transaction)
        {
            Transactions.Add(transaction);
        }

        public void Start()
        {
            // Returns once queued; with no connection the whole sequence fails on this thread
            // before returning, though callbacks still go through Raise.
            _processor.Run(this);
        }

        internal void SetSuccess(bool ok)
        {
            Success = ok;
        }
    }
}
