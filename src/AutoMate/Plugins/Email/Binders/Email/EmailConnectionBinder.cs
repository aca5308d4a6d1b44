using System;
using AutoMate.Plugins.Email.Actions;

namespace AutoMate.Plugins.Email.Binders.Email
{
    /// <summary>
    /// The connection settings shared by the email steps.
    /// </summary>
    public class EmailConnectionBinder
    {
        public String RServer { get; set; }

        /// <summary>The server's port, as text.</summary>
        public String Port { get; set; }

        public String Username { get; set; }

        public String Password { get; set; }

        /// <summary>The authentication mechanism; empty lets the server choose.</summary>
        public String AuthType { get; set; }

        public bool DisableChunking { get; set; }

        public Security Security { get; set; }

        public bool IgnoreCertificate { get; set; }

        /// <summary>A client certificate file and its passphrase.</summary>
        public String Certificate { get; set; }

        public String Passphrase { get; set; }

        public ProxyType ProxyType { get; set; }

        public String ProxyServer { get; set; }

        public String ProxyPort { get; set; }

        public String ProxyUsername { get; set; }

        public String ProxyPassword { get; set; }

        public String CurrentFolder { get; set; }

        /// <summary>The timeout in seconds; 0 keeps the client's default.</summary>
        public int Timeout { get; set; }

        public String REmailAddress { get; set; }

        public HTTPProtocol HttpProtocol { get; set; }

        public String DomainName { get; set; }

        public WebDavAuthentication WebDavAuthentication { get; set; }

        public bool AutoDiscover { get; set; }
    }
}
