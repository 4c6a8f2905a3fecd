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
    }
}
