/*
 * Serializable login settings for a secured USB connection, with a default username and password
 * set in the constructor and IsSavePassword left false.
 */
using System;

namespace AppLib.Connect
{
    [Serializable]
    public class ConnectSecureUsb
    {
        public string Username {get; set;}
        public string Password { get; set; }
        public bool IsSavePassword { get; set; }


        public ConnectSecureUsb()
        {
            Username = "Admin";
            Password = "2n";
        }
    }
}
