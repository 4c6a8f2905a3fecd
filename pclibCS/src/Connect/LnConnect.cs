using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace pclibCS.Connect
{
    public enum LnConnectType
    {
        Network,
        Usb,
    }

    /// <summary>
    /// Where and as whom to connect. Network: TCP to Address:Port. Usb: Address is a serial device
    /// path (a Windows \\.\COMn path or a Linux device) opened as a stream.
    /// </summary>
    public class LnConnect
    {
        public LnConnectType Type { get; set; }
        public string Address { get; set; }
        public uint Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// The connection handed to DpProtocol.Start.
        /// </summary>
        public LnConnect _connection { get { return this; } }

        /// <summary>
        /// Opens the transport; null when interrupt is set before a TCP connection is made. Throws when it cannot be opened.
        /// </summary>
        internal Stream Open(WaitHandle interrupt)
        {
            if (Type == LnConnectType.Usb)
                return new FileStream(Address, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);

            var client = new TcpClient();
            var ar = client.BeginConnect(Address, (int)Port, null, null);
            if (WaitHandle.WaitAny(new[] { ar.AsyncWaitHandle, interrupt }) != 0)
            {
                client.Close();
                return null;
            }
            try
            {
                client.EndConnect(ar);
            }
            catch
            {
                client.Close();
                throw;
            }
            client.NoDelay = true;
            return client.GetStream();
        }
    }
}
