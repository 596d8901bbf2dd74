/*
 * Holds one proxy's address, port, authentication type and credential; ID joins address and port
 * with a slash and is the key ProxyManager stores the settings under and looks them up by.
 */
using System.Net;

namespace Agent.ServiceCore.KeepAlive
{
    public class ProxySettings
    {
        public string Address { get; private set; }
        public int Port { get; private set; }
        public string AuthenticationType { get; private set; }
        public NetworkCredential NetworkCredential { get; set; }
        public string ID
        {
            get { return Address + "/" + Port;  }
        }

        public ProxySettings (string address, int port, string authenticationType, NetworkCredential networkCredential)
        {
            Address = address;
            Port = port;
            AuthenticationType = authenticationType;
            NetworkCredential = networkCredential;
        }
    }
}
