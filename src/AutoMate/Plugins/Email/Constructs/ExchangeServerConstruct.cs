using System;

namespace AutoMate.Plugins.Email.Constructs
{
    /// <summary>
    /// An Exchange mailbox and how to reach it: a WebDAV mailbox URL, or an EWS URL given or
    /// found by auto discovery. Timeout is in seconds.
    /// </summary>
    public class ExchangeServerConstruct
    {
        public String EmailAddress { get; set; }

        public String MailBoxURL { get; set; }

        public String ExternalEWSUrl { get; set; }

        public bool UseAutoDiscovery { get; set; }

        public bool AllowRedirection { get; set; }

        public String UserName { get; set; }

        public String Password { get; set; }

        public String DomainName { get; set; }

        public String AuthenticationType { get; set; }

        public bool IgnoreServerCertificate { get; set; }

        public String Impersonate { get; set; }

        public String Version { get; set; }

        public ProxyConstruct Proxy { get; set; }

        public String CurrentFolder { get; set; }

        public int Timeout { get; set; }
    }
}
