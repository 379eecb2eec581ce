/*
 * Plain data holders for launcher settings, per-client profiles and a login result; apart from a
 * default port and a profile's text form, they carry no logic.
 */
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FreeStyle.Launcher
{
    public sealed class Profile
    {
        public string Name;
        public string Directory;
        public string Executable;
        public bool Handoff;
        /// <summary>
        /// A profile converts to text as its Name alone, so a null Name yields null.
        /// </summary>
        public override string ToString() { return Name; }
    }

    public sealed class Configuration
    {
        public string Host;
        /// <summary>
        /// The port is 31003 unless something assigns another value.
        /// </summary>
        public int Port = 31003;
        public string DiscoveryUrl;
        public string UpdateUrl;
        public string[] UpdateFallbackUrls;
        /// <summary>
        /// Being internal, this flag cannot be set by code outside this assembly.
        /// </summary>
        internal bool UpdateUrlTrustedFromDiscovery;
        public string CertificateSHA256;
        public Profile[] Clients;
        /// <summary>
        /// The nullable type keeps an unset value (null) apart from an explicit true or false.
        /// </summary>
        public bool? AccelerationEnabled;
        public RouteNode[] Nodes;
    }

    public sealed class Login
    {
        public bool Ok;
        public string Message;
        public string Account;
        public int UserIdIndex;
        public string LoginIp;
        public int LoginPort;
        public string Ticket;
    }
}
