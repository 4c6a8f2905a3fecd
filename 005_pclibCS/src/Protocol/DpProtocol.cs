using System;
using pclibCS.Connect;
using pclibCS.Protocol.Transactions;

namespace pclibCS.Protocol
{
    // CONTRACT (to be implemented): public surface fixed, bodies to write.
    public class DpProtocol
    {
        public static DpProtocol CreateInstance(ILnTimerFactory timerFactory) { throw new NotImplementedException(); }

        /// <summary>
        /// Opens the transport and blocks until the host has answered a hello, the attempt fails,
        /// or InterruptStart is called. Keep-alive: one is sent every period; no traffic from the host
        /// within the timeout counts as disconnected by the host.
        /// </summary>
        public bool Start(LnConnect connection, uint keepAliveSendingPeriod, uint keepAliveTimeout, ILnDispatcher dispatcher) { throw new NotImplementedException(); }
        public void InterruptStart() { throw new NotImplementedException(); }
        public void Stop() { throw new NotImplementedException(); }

        /// <summary>
        /// Callbacks then run on the processor's own thread instead of through the dispatcher.
        /// </summary>
        public void SetSyncVersion() { throw new NotImplementedException(); }
        public bool UseDatabase { get; set; }

        public event Action DisconnectedByHost;
        public event Action<bool, string> IsBusyChanged;
        public event Action<int> BusyProgressChanged;
        /// <summary>
        /// A transaction the host started (logout) has completed.
        /// </summary>
        public event Action<Transaction> ServerTranCompleted;
    }
}
