using System;

namespace AutoMate.Plugins.Email.Constructs
{
    /// <summary>
    /// An SMTP, IMAP or POP3 server and how to connect to it; Security is none, implicit or
    /// explicit, Timeout is in seconds.
    /// </summary>
    public class ServerConstruct
    {
        public String Server { get; set; }

        public int Port { get; set; }

        public String UserName { get; set; }

        public String Password { get; set; }

        public String AuthenticationType { get; set; }

        public bool DisableChunkingandPipelining { get; set; }

        public String Security { get; set; }

        public bool IgnoreServerCertificate { get; set; }

        public String CertificatePath { get; set; }

        public String CertificatePassphrase { get; set; }

        public ProxyConstruct Proxy { get; set; }

        public String CurrentFolder { get; set; }

        public int Timeout { get; set; }
    }
}
