using System;
using pclibCS.Protocol.Transactions;

namespace pclibCS.Protocol
{
    /// <summary>
    /// Carries transactions to one intercom (a LIFT row's Id) through the server: requests of a
    /// Sequence whose Tunnel is set carry its Id. done gets whether the host accepted.
    /// </summary>
    public class Tunnel
    {
        public uint Id { get; private set; }
        public bool IsOpen { get; private set; }

        public void Open(uint id, Action<bool> done)
        {
            Id = id;
            var p = TransactionCollBase._processor;
            p.Request(new TunnelOpen(id), 0, t =>
            {
                IsOpen = !t.Error;
                if (done != null)
                    p.Raise(() => done(!t.Error));
            });
        }

        public void Close(Action<bool> done)
        {
            var p = TransactionCollBase._processor;
            p.Request(new TunnelClose(), Id, t =>
            {
                IsOpen = false;
                if (done != null)
                    p.Raise(() => done(!t.Error));
            });
        }
    }
}
