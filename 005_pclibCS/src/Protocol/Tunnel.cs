using System;

namespace pclibCS.Protocol
{
    // CONTRACT (to be implemented)
    /// <summary>
    /// Carries transactions to one intercom (a LIFT row's Id) through the server.
    /// </summary>
    public class Tunnel
    {
        public uint Id { get; private set; }
        public bool IsOpen { get; private set; }
        public void Open(uint id, Action<bool> done) { throw new NotImplementedException(); }
        public void Close(Action<bool> done) { throw new NotImplementedException(); }
    }
}
