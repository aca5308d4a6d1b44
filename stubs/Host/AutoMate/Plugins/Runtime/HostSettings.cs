// Stand-in for the host program's plug-in API.
using System;

namespace AutoMate.Plugins.Runtime
{
    /// <summary>
    /// The host's default proxy and mail settings.
    /// </summary>
    public class HostSettings
    {
        public ProxySettings Proxy { get; } = new ProxySettings();

        public MailSettings Mail { get; } = new MailSettings();
    }

    /// <summary>
    /// The host's default proxy.
    /// </summary>
    public class ProxySettings
    {
        public ProxyMode Type { get; set; }
        public String Hostname { get; set; }
        public int Port { get; set; }
        public String Username { get; set; }
        public String Password { get; set; }
    }

    /// <summary>
    /// The host's default mail server.
    /// </summary>
    public class MailSettings
    {
        public MailProtocol Protocol { get; set; }
        public String Hostname { get; set; }
        public int Port { get; set; }
        public String Username { get; set; }
        public String Password { get; set; }
        public String Domain { get; set; }
        public String AuthenticationType { get; set; }
        public MailSecurity Security { get; set; }
        public bool IgnoreServerCertificate { get; set; }
        public String Certificate { get; set; }
        public String CertificatePassphrase { get; set; }
        public String EmailAddress { get; set; }
        public WebProtocol HTTPProtocol { get; set; }
        public bool AutoDiscovery { get; set; }
        public ExchangeVersion ExchangeVersion { get; set; }
    }

    public enum ProxyMode { None, Default, Manual }

    public enum MailProtocol { SMTP, WebDav, WebServices }

    public enum MailSecurity { None, Implicit, Explicit }

    public enum WebProtocol { HTTP, HTTPS }

    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2010_SP1, Exchange2010_SP2, Exchange2013 }
}
