using System;
using AutoMate.Plugins.Email.Actions;

namespace AutoMate.Plugins.Email.Binders.Exchange
{
    /// <summary>
    /// The connection settings shared by the Exchange steps.
    /// </summary>
    public class ExchangeConnectionBinder
    {
        public ExchangeProtocol ProtocolType { get; set; }

        public String RServer { get; set; }

        public String REmailAddress { get; set; }

        public HTTPProtocol HttpProtocol { get; set; }

        public WebDavAuthentication WebDavAuthentication { get; set; }

        /// <summary>The Web Services authentication: Basic or NTLM.</summary>
        public String AuthType { get; set; }

        public String Username { get; set; }

        public String Password { get; set; }

        public String DomainName { get; set; }

        public bool IgnoreCertificate { get; set; }

        /// <summary>The address of a mailbox to act as, over Web Services.</summary>
        public String Impersonate { get; set; }

        public bool AutoDiscover { get; set; }

        public ProxyType ProxyType { get; set; }

        public String ProxyServer { get; set; }

        public String ProxyPort { get; set; }

        public String ProxyUsername { get; set; }

        public String ProxyPassword { get; set; }

        public String CurrentFolder { get; set; }

        /// <summary>The timeout in seconds; 0 keeps the client's default.</summary>
        public int Timeout { get; set; }

        /// <summary>Whether Web Services property names are turned into the mailbox's own.</summary>
        public bool HasMailBoxURL { get; set; }
    }
}
