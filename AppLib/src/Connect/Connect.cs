/*
 * Serializable connection settings: the transport type and a monitor flag, defaulting to USB with
 * the monitor on.
 */
using System;
using System.Xml.Serialization;

namespace AppLib.Connect
{
    [Serializable]
    public class Connect
    {
        public ConnectType Type;
        public bool ActivateMonitor;

        public Connect()
        {
            Type = ConnectType.Usb;
            ActivateMonitor = true;
        }
    }
}
