/*
 * Turns activity binder settings into connection and message objects for the email activities, and
 * turns email failures into activity errors. Each BuildEmailServerConstruct overload first works
 * out a proxy: the shared default settings, the binder's own values, or none. It then picks a
 * client by protocol and stores it on an EmailServerConstruct: SmtpClient, Pop3Client or
 * ImapClient built from a ServerConstruct, or WebdavClient or ExchangeClient built from an
 * ExchangeServerConstruct. GetEmailServerConstruct either reuses a stored session by name or
 * builds a new construct. GetMessageConstruct checks attachment and body file paths before copying
 * fields into a MessageConstruct, and EmailException always throws, with the error code chosen
 * from text in the exception message.
 */
using System;
using System.IO;
using System.Text;

using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Binders.Email;
using AutoMate.Plugins.Email.Constructs;
using AutoMate.Plugins.Email.Core;
using AutoMate.Plugins.Email.Filters;
using AutoMate.Plugins.Email.Imap;
using AutoMate.Plugins.Email.Pop3;
using AutoMate.Plugins.Email.Smtp;
using AutoMate.Plugins.Email.Exchange;
using AutoMate.Plugins.Runtime;
using AutoMate.Utilities.v10;
using AutoMate.Resources.Plugins.Email;

namespace AutoMate.Plugins.Email.Runtime.Activities.Email
{
    /// <summary>
    /// Base for email activity runtimes. It holds no fields, so each helper works only from its
    /// argument, DefaultSettings and the Action's sessions.
    /// </summary>
    public abstract class EmailRuntime : ActivityRuntime
    {
        /// <summary>
        /// Builds the email server construct.
        /// </summary>
        /// <param name="binder">The binder.</param>
        protected EmailServerConstruct BuildEmailServerConstruct(CreateSessionBinder binder)
        {
            // Settings for session creation. The protocol decides which client property is filled:
            // SmtpServer, ImapPop3Server or ExchangeServer. From is set to the server host on the
            // SMTP, IMAP and POP3 path and to the mailbox address on the other paths.
            var constructs = new EmailServerConstruct();
            var proxyConstruct = new ProxyConstruct();

            proxyConstruct.Type = binder.ProxyType;

            // Default takes every proxy value from the shared DefaultSettings, copied as stored
            // with no Decrypt. Type is then replaced by the result of parsing the default proxy's
            // lowercased type name, with None given as the fallback.
            if (proxyConstruct.Type == ProxyType.Default)
            {
                proxyConstruct.Server = DefaultSettings.Proxy.Hostname;
                proxyConstruct.Port = DefaultSettings.Proxy.Port;
                proxyConstruct.Username = DefaultSettings.Proxy.Username;
                proxyConstruct.Password = DefaultSettings.Proxy.Password;
                proxyConstruct.Type = DefaultSettings.Proxy.Type.ToString().ToLower().StringToEnum<ProxyType>(ProxyType.None);
            }
            else if (proxyConstruct.Type != ProxyType.None)
            {
                // Any other type except None uses the binder's own host, port and user. The
                // password is decrypted only when one is given, so an empty one leaves Password
                // unset. With None, the construct carries only its Type.
                proxyConstruct.Server = binder.ProxyServer;
                proxyConstruct.Port = Convert.ToInt32(binder.ProxyPort);
                proxyConstruct.Username = binder.ProxyUsername;
                if (!string.IsNullOrEmpty(binder.ProxyPassword))
                    proxyConstruct.Password = Decrypt(binder.ProxyPassword);
            }

            // SMTP, IMAP and POP3 share one ServerConstruct. Every other protocol value goes to
            // the Exchange branch below, where WebDav is split from the rest.
            if (binder.ProtocolType == EmailProtocol.SMTP ||
                binder.ProtocolType == EmailProtocol.IMAP ||
                binder.ProtocolType == EmailProtocol.POP3)
            {
                var server = new ServerConstruct();
                server.Server = binder.RServer;
                constructs.From = binder.RServer;
                server.Port = Convert.ToInt32(binder.Port);
                server.UserName = binder.Username;

                // The binder keeps the password encrypted. Decrypt runs only on a non-empty value,
                // so an empty field leaves Password unset.
                if (!string.IsNullOrEmpty(binder.Password))
                    server.Password = Decrypt(binder.Password);

                server.AuthenticationType = binder.AuthType;
                server.DisableChunkingandPipelining = binder.DisableChunking;
                // Security is passed as the lowercased enum name. The certificate settings below
                // are applied only when it is not None, so with None any certificate fields in the
                // binder are ignored, including IgnoreCertificate.
                server.Security = binder.Security.ToString().ToLower();

                if (binder.Security != Security.None)
                {
                    server.IgnoreServerCertificate = binder.IgnoreCertificate;

                    // An empty certificate path is allowed and leaves CertificatePath empty. A
                    // path that is given but missing on disk stops the activity with FileNotExist
                    // before any client is built.
                    if (!String.IsNullOrEmpty(binder.Certificate) && !File.Exists(binder.Certificate))
                    {
                        throw new ActivityException(
                            EmailErrors.FileNotExist,
                            R.ErrorFileNotExist_f,
                            new object[] { binder.Certificate });
                    }

                    server.CertificatePath = binder.Certificate;

                    if (!String.IsNullOrEmpty(binder.Passphrase))
                        server.CertificatePassphrase = Decrypt(binder.Passphrase);
                }

                server.Proxy = proxyConstruct;
                server.CurrentFolder = binder.CurrentFolder;
                server.Timeout = binder.Timeout;

                // SMTP goes to SmtpServer. POP3 gets a Pop3Client, and the only remaining case,
                // IMAP, gets an ImapClient; both are held in ImapPop3Server.
                if (binder.ProtocolType == EmailProtocol.SMTP)
                    constructs.SmtpServer = new SmtpClient(server);
                else if (binder.ProtocolType == EmailProtocol.POP3)
                    constructs.ImapPop3Server = new Pop3Client(server);
                else
                    constructs.ImapPop3Server = new ImapClient(server);
            }
            else
            {
                // One ExchangeServerConstruct type serves both WebDav and EWS; only the fields
                // each branch sets differ.
                var exchange_server = new ExchangeServerConstruct();

                if (binder.ProtocolType == EmailProtocol.WebDav)
                {
                    exchange_server.EmailAddress = binder.REmailAddress;
                    constructs.From = binder.REmailAddress;
                    exchange_server.MailBoxURL = String.Format(
                        "{0}://{1}/exchange/{2}",
                        binder.HttpProtocol.ToString().ToLower(),
                        binder.RServer,
                        binder.REmailAddress);
                    exchange_server.UserName = binder.Username;

                    if (!string.IsNullOrEmpty(binder.Password))
                        exchange_server.Password = Decrypt(binder.Password);

                    exchange_server.DomainName = binder.DomainName;
                    // WebDav takes its authentication type from the lowercased
                    // WebDavAuthentication name, not from AuthType as the other paths do.
                    exchange_server.AuthenticationType = binder.WebDavAuthentication.ToString().ToLower();
                    exchange_server.Proxy = proxyConstruct;
                    exchange_server.CurrentFolder = binder.CurrentFolder;
                    exchange_server.Timeout = binder.Timeout;
                    constructs.ExchangeServer = new WebdavClient(exchange_server);
                }
                else
                {
                    exchange_server.EmailAddress = binder.REmailAddress;
                    constructs.From = binder.REmailAddress;
                    if (binder.AutoDiscover)
                    {
                        exchange_server.UseAutoDiscovery = true;
                        exchange_server.AllowRedirection = true;
                    }
                    else
                    {
                        exchange_server.ExternalEWSUrl = String.Format(
                            "{0}://{1}/EWS/Exchange.asmx",
                            binder.HttpProtocol.ToString().ToLower(),
                            binder.RServer);
                    }
                    exchange_server.UserName = binder.Username;

                    if (!string.IsNullOrEmpty(binder.Password))
                        exchange_server.Password = Decrypt(binder.Password);

                    exchange_server.DomainName = binder.DomainName;
                    exchange_server.AuthenticationType = binder.AuthType;
                    // For EWS, IgnoreServerCertificate is passed whatever the security setting. On
                    // the SMTP, IMAP and POP3 path it depends on Security.
                    exchange_server.IgnoreServerCertificate = binder.IgnoreCertificate;
                    exchange_server.Proxy = proxyConstruct;
                    exchange_server.CurrentFolder = binder.CurrentFolder;
                    exchange_server.Timeout = binder.Timeout;

                    constructs.ExchangeServer = new ExchangeClient(exchange_server);
                }

            }

            return constructs;
        }

        /// <summary>
        /// Builds the email server construct.
        /// </summary>
        /// <param name="binder">The binder.</param>
        protected EmailServerConstruct BuildEmailServerConstruct(SendMessageBinder binder)
        {
            // Send-side variant. Besides the binder's own SMTP, WebDav and Exchange settings, it
            // supports the shared default mail server, and it never fills ImapPop3Server.
            var constructs = new EmailServerConstruct();
            var proxyConstruct = new ProxyConstruct();

            proxyConstruct.Type = binder.ProxyType;

            // Proxy handling is the same as in the session overload line for line, so a change to
            // one copy needs the same change in the others.
            if (proxyConstruct.Type == ProxyType.Default)
            {
                proxyConstruct.Server = DefaultSettings.Proxy.Hostname;
                proxyConstruct.Port = DefaultSettings.Proxy.Port;
                proxyConstruct.Username = DefaultSettings.Proxy.Username;
                proxyConstruct.Password = DefaultSettings.Proxy.Password;
                proxyConstruct.Type = DefaultSettings.Proxy.Type.ToString().ToLower().StringToEnum<ProxyType>(ProxyType.None);
            }
            else if (proxyConstruct.Type != ProxyType.None)
            {
                proxyConstruct.Server = binder.ProxyServer;
                proxyConstruct.Port = Convert.ToInt32(binder.ProxyPort);
                proxyConstruct.Username = binder.ProxyUsername;

                if (!string.IsNullOrEmpty(binder.ProxyPassword))
                    proxyConstruct.Password = Decrypt(binder.ProxyPassword);
            }

            // UseAutoMateDefaults ignores the binder's server fields and takes them from
            // DefaultSettings.Mail, but the proxy still comes from the binder's ProxyType handled
            // above. A host name that is null, empty or whitespace only fails with
            // MailServerNotFound.
            if (binder.ConnectionType == ConnectionType.UseAutoMateDefaults)
            {
                if (String.IsNullOrWhiteSpace(DefaultSettings.Mail.Hostname))
                {
                    throw new ActivityException(
                        EmailErrors.MailServerNotFound,
                        R.ErrorDefaultMailServerNotFound);
                }

                // Default SMTP sets credentials and their authentication type only when both user
                // name and password are non-empty, so a user with no password connects without
                // either. Default passwords and the passphrase are used as stored, without
                // Decrypt, and From stays unset on this path.
                if (DefaultSettings.Mail.Protocol == MailProtocol.SMTP)
                {
                    var server = new ServerConstruct();
                    server.Server = DefaultSettings.Mail.Hostname;
                    server.Port = DefaultSettings.Mail.Port;

                    if (!String.IsNullOrEmpty(DefaultSettings.Mail.Username) && !String.IsNullOrEmpty(DefaultSettings.Mail.Password))
                    {
                        server.UserName = DefaultSettings.Mail.Username;
                        server.Password = DefaultSettings.Mail.Password;
                        server.AuthenticationType = DefaultSettings.Mail.AuthenticationType;
                    }

                    // Chunking and pipelining are always disabled for the default server, whatever
                    // the binder says.
                    server.DisableChunkingandPipelining = true;
                    server.Security = DefaultSettings.Mail.Security.ToString().ToLower();

                    if (DefaultSettings.Mail.Security != MailSecurity.None)
                    {
                        server.IgnoreServerCertificate = DefaultSettings.Mail.IgnoreServerCertificate;

                        if (!String.IsNullOrEmpty(DefaultSettings.Mail.Certificate) && !File.Exists(DefaultSettings.Mail.Certificate))
                        {
                            throw new ActivityException(
                                EmailErrors.FileNotExist,
                                R.ErrorFileNotExist_f,
                                new object[] { DefaultSettings.Mail.Certificate });
                        }

                        server.CertificatePath = DefaultSettings.Mail.Certificate;
                        server.CertificatePassphrase = DefaultSettings.Mail.CertificatePassphrase;
                    }

                    server.Proxy = proxyConstruct;
                    constructs.SmtpServer = new SmtpClient(server);
                }
                else if (DefaultSettings.Mail.Protocol == MailProtocol.WebDav)
                {
                    var exchange_server = new ExchangeServerConstruct();
                    exchange_server.EmailAddress = DefaultSettings.Mail.EmailAddress;
                    constructs.From = DefaultSettings.Mail.EmailAddress;
                    // The stored HTTP protocol setting is cast to HTTPProtocol so that the enum's
                    // name, lowercased, becomes the URL scheme.
                    exchange_server.MailBoxURL = String.Format(
                        "{0}://{1}/exchange/{2}",
                        ((HTTPProtocol)DefaultSettings.Mail.HTTPProtocol).ToString().ToLower(),
                        DefaultSettings.Mail.Hostname,
                        DefaultSettings.Mail.EmailAddress);
                    exchange_server.UserName = DefaultSettings.Mail.Username;
                    exchange_server.Password = DefaultSettings.Mail.Password;
                    exchange_server.DomainName = DefaultSettings.Mail.Domain;
                    exchange_server.AuthenticationType = DefaultSettings.Mail.AuthenticationType;
                    exchange_server.Proxy = proxyConstruct;
                    constructs.ExchangeServer = new WebdavClient(exchange_server);
                }
                else
                {
                    var exchange_server = new ExchangeServerConstruct();
                    exchange_server.EmailAddress = DefaultSettings.Mail.EmailAddress;
                    constructs.From = DefaultSettings.Mail.EmailAddress;
                    if (DefaultSettings.Mail.AutoDiscovery)
                    {
                        exchange_server.UseAutoDiscovery = true;
                        exchange_server.AllowRedirection = true;
                    }
                    else
                    {
                        exchange_server.ExternalEWSUrl = String.Format(
                            "{0}://{1}/EWS/Exchange.asmx",
                            ((HTTPProtocol)DefaultSettings.Mail.HTTPProtocol).ToString().ToLower(),
                            DefaultSettings.Mail.Hostname);
                        // Only the fixed-URL case passes the configured Exchange version, as its
                        // ToString name. Autodiscovery leaves Version unset.
                        exchange_server.Version = DefaultSettings.Mail.ExchangeVersion.ToString();
                    }
                    exchange_server.UserName = DefaultSettings.Mail.Username;
                    exchange_server.Password = DefaultSettings.Mail.Password;
                    exchange_server.DomainName = DefaultSettings.Mail.Domain;
                    exchange_server.AuthenticationType = DefaultSettings.Mail.AuthenticationType;
                    exchange_server.IgnoreServerCertificate = DefaultSettings.Mail.IgnoreServerCertificate;
                    exchange_server.Proxy = proxyConstruct;
                    constructs.ExchangeServer = new ExchangeClient(exchange_server);
                }
            }
            else
            {
                // Explicit settings: SMTP, WebDav, and any other value treated as Exchange. These
                // follow the session overload, but the sender address RFrom is the mailbox,
                // CurrentFolder and Timeout are not set, and From stays unset for SMTP.
                if (binder.ProtocolType == SendEmailProtocol.SMTP)
                {
                    var server = new ServerConstruct();
                    server.Server = binder.RServer;
                    server.Port = Convert.ToInt32(binder.Port);
                    server.UserName = binder.Username;

                    if (!string.IsNullOrEmpty(binder.Password))
                        server.Password = Decrypt(binder.Password);

                    server.AuthenticationType = binder.AuthType;
                    server.DisableChunkingandPipelining = binder.DisableChunking;
                    server.Security = binder.Security.ToString().ToLower();

                    if (binder.Security != Security.None)
                    {
                        server.IgnoreServerCertificate = binder.IgnoreCertificate;

                        if (!String.IsNullOrEmpty(binder.Certificate) && !File.Exists(binder.Certificate))
                        {
                            throw new ActivityException(
                                EmailErrors.FileNotExist,
                                R.ErrorFileNotExist_f,
                                new object[] { binder.Certificate });
                        }

                        server.CertificatePath = binder.Certificate;

                        if (!String.IsNullOrEmpty(binder.Passphrase))
                            server.CertificatePassphrase = Decrypt(binder.Passphrase);
                    }

                    server.Proxy = proxyConstruct;
                    constructs.SmtpServer = new SmtpClient(server);
                }
                else if (binder.ProtocolType == SendEmailProtocol.WebDav)
                {
                    var exchange_server = new ExchangeServerConstruct();
                    // RFrom is used three times: as the mailbox address, as the last segment of
                    // the mailbox URL, and as From.
                    exchange_server.EmailAddress = binder.RFrom;
                    constructs.From = binder.RFrom;
                    exchange_server.MailBoxURL = String.Format(
                        "{0}://{1}/exchange/{2}",
                        binder.HttpProtocol.ToString().ToLower(),
                        binder.RServer,
                        binder.RFrom);
                    exchange_server.UserName = binder.Username;

                    if (!string.IsNullOrEmpty(binder.Password))
                        exchange_server.Password = Decrypt(binder.Password);

                    exchange_server.DomainName = binder.DomainName;
                    exchange_server.AuthenticationType = binder.WebDavAuthentication.ToString().ToLower();
                    exchange_server.Proxy = proxyConstruct;
                    constructs.ExchangeServer = new WebdavClient(exchange_server);
                }
                else
                {
                    var exchange_server = new ExchangeServerConstruct();
                    exchange_server.EmailAddress = binder.RFrom;
                    constructs.From = binder.RFrom;
                    if (binder.AutoDiscover)
                    {
                        exchange_server.UseAutoDiscovery = true;
                        exchange_server.AllowRedirection = true;
                    }
                    else
                    {
                        exchange_server.ExternalEWSUrl = String.Format(
                            "{0}://{1}/EWS/Exchange.asmx",
                            binder.HttpProtocol.ToString().ToLower(),
                            binder.RServer);
                    }
                    exchange_server.UserName = binder.Username;

                    if (!string.IsNullOrEmpty(binder.Password))
                        exchange_server.Password = Decrypt(binder.Password);

                    exchange_server.DomainName = binder.DomainName;
                    exchange_server.AuthenticationType = binder.AuthType;
                    exchange_server.IgnoreServerCertificate = binder.IgnoreCertificate;
                    exchange_server.Proxy = proxyConstruct;
                    constructs.ExchangeServer = new ExchangeClient(exchange_server);
                }
            }

            return constructs;
        }

        /// <summary>
        /// Builds the email server construct.
        /// </summary>
        /// <param name="binder">The binder.</param>
        protected EmailServerConstruct BuildEmailServerConstruct(EmailServerBinder binder)
        {
            // Retrieval variant for POP3, IMAP and the Exchange family. It never builds an
            // SmtpClient, so it sets no chunking option.
            var constructs = new EmailServerConstruct();
            var proxyConstruct = new ProxyConstruct();

            proxyConstruct.Type = binder.ProxyType;

            if (proxyConstruct.Type == ProxyType.Default)
            {
                proxyConstruct.Server = DefaultSettings.Proxy.Hostname;
                proxyConstruct.Port = DefaultSettings.Proxy.Port;
                proxyConstruct.Username = DefaultSettings.Proxy.Username;
                proxyConstruct.Password = DefaultSettings.Proxy.Password;
                proxyConstruct.Type = DefaultSettings.Proxy.Type.ToString().ToLower().StringToEnum<ProxyType>(ProxyType.None);
            }
            else if (proxyConstruct.Type != ProxyType.None)
            {
                proxyConstruct.Server = binder.ProxyServer;
                proxyConstruct.Port = Convert.ToInt32(binder.ProxyPort);
                proxyConstruct.Username = binder.ProxyUsername;
                if (!string.IsNullOrEmpty(binder.ProxyPassword))
                    proxyConstruct.Password = Decrypt(binder.ProxyPassword);
            }

            // POP3 and IMAP share this branch. WebDav and every other value go to the Exchange
            // branch.
            if (binder.ProtocolType == GetEmailProtocol.POP3 ||
                binder.ProtocolType == GetEmailProtocol.IMAP )
            {
                var server = new ServerConstruct();
                server.Server = binder.RServer;
                constructs.From = binder.RServer;
                server.Port = Convert.ToInt32(binder.Port);
                server.UserName = binder.Username;

                if (!string.IsNullOrEmpty(binder.Password))
                    server.Password = Decrypt(binder.Password);

                server.AuthenticationType = binder.AuthType;
                server.Security = binder.Security.ToString().ToLower();

                if (binder.Security != Security.None)
                {
                    server.IgnoreServerCertificate = binder.IgnoreCertificate;

                    if (!String.IsNullOrEmpty(binder.Certificate) && !File.Exists(binder.Certificate))
                    {
                        throw new ActivityException(
                            EmailErrors.FileNotExist,
                            R.ErrorFileNotExist_f,
                            new object[] { binder.Certificate });
                    }

                    server.CertificatePath = binder.Certificate;

                    if (!String.IsNullOrEmpty(binder.Passphrase))
                        server.CertificatePassphrase = Decrypt(binder.Passphrase);
                }

                server.Proxy = proxyConstruct;
                server.CurrentFolder = binder.CurrentFolder;
                server.Timeout = binder.Timeout;

                // POP3 gets a Pop3Client, and the only other value that reaches here, IMAP, gets
                // an ImapClient.
                if (binder.ProtocolType == GetEmailProtocol.POP3)
                    constructs.ImapPop3Server = new Pop3Client(server);
                else
                    constructs.ImapPop3Server = new ImapClient(server);
            }
            else
            {
                var exchange_server = new ExchangeServerConstruct();

                if (binder.ProtocolType == GetEmailProtocol.WebDav)
                {
                    exchange_server.EmailAddress = binder.REmailAddress;
                    constructs.From = binder.REmailAddress;
                    exchange_server.MailBoxURL = String.Format(
                        "{0}://{1}/exchange/{2}",
                        binder.HttpProtocol.ToString().ToLower(),
                        binder.RServer,
                        binder.REmailAddress);
                    exchange_server.UserName = binder.Username;

                    if (!string.IsNullOrEmpty(binder.Password))
                        exchange_server.Password = Decrypt(binder.Password);

                    exchange_server.DomainName = binder.DomainName;
                    exchange_server.AuthenticationType = binder.WebDavAuthentication.ToString().ToLower();
                    exchange_server.Proxy = proxyConstruct;
                    exchange_server.CurrentFolder = binder.CurrentFolder;
                    exchange_server.Timeout = binder.Timeout;

                    constructs.ExchangeServer = new WebdavClient(exchange_server);
                }
                else
                {
                    exchange_server.EmailAddress = binder.REmailAddress;
                    constructs.From = binder.REmailAddress;
                    if (binder.AutoDiscover)
                    {
                        exchange_server.UseAutoDiscovery = true;
                        exchange_server.AllowRedirection = true;
                    }
                    else
                    {
                        exchange_server.ExternalEWSUrl = String.Format(
                           "{0}://{1}/EWS/Exchange.asmx",
                           binder.HttpProtocol.ToString().ToLower(),
                           binder.RServer);
                    }
                    exchange_server.UserName = binder.Username;

                    if (!string.IsNullOrEmpty(binder.Password))
                        exchange_server.Password = Decrypt(binder.Password);

                    exchange_server.DomainName = binder.DomainName;
                    exchange_server.AuthenticationType = binder.AuthType;
                    exchange_server.IgnoreServerCertificate = binder.IgnoreCertificate;
                    exchange_server.Proxy = proxyConstruct;
                    exchange_server.CurrentFolder = binder.CurrentFolder;
                    exchange_server.Timeout = binder.Timeout;

                    constructs.ExchangeServer = new ExchangeClient(exchange_server);
                }
            }

            return constructs;
        }

        /// <summary>
        /// Gets the email server construct.
        /// </summary>
        /// <param name="binder">The binder.</param>
        protected EmailServerConstruct GetEmailServerConstruct(EmailServerBinder binder)
        {
            // A named session reuses the object stored in the Action's Sessions under SessionName,
            // cast to EmailServerConstruct. The cast throws InvalidCastException if another type
            // was stored there. Any other connection type builds new settings from this binder.
            return binder.ConnectionType == ConnectionType.UseSessionName ?
                (EmailServerConstruct)this.Action.Sessions[binder.SessionName] :
                BuildEmailServerConstruct(binder);
        }

        protected EmailServerConstruct GetEmailServerConstruct(SendMessageBinder binder)
        {
            // UseAutoMateDefaults is not tested here. It falls to the SendMessageBinder overload,
            // which handles it itself.
            return binder.ConnectionType == ConnectionType.UseSessionName ?
                (EmailServerConstruct)this.Action.Sessions[binder.SessionName] :
                BuildEmailServerConstruct(binder);
        }

        /// <summary>
        /// Emails the exception.
        /// </summary>
        /// <param name="e">The e.</param>
        protected void EmailException(Exception e)
        {
            // Matching uses the lowercased message, so case differences in the text do not matter.
            // A null or empty message becomes empty, matches no phrase and ends in EmailFailed.
            String message = !String.IsNullOrEmpty(e.Message) ? e.Message.ToLower() : String.Empty;

            // The checks run in this order and the first matching phrase wins. For example, a
            // message "Authentication unsuccessful" lowercases to a match for CouldNotLogOnUser.
            // No path returns normally.
            if (message.Contains("no such host is known") || message.Contains("hostname is invalid"))
            {
                throw new ActivityException(
                        EmailErrors.HostNotFound,
                        R.ErrorHostNotFound);
            }
            else if (message.Contains("authentication unsuccessful") || message.Contains("logon failure: unknown user name or bad password"))
            {
                throw new ActivityException(
                        EmailErrors.CouldNotLogOnUser,
                        R.ErrorCouldNotLogOnUser);
            }
            else if (message.Contains("no connection could be made because the target machine actively refused it"))
            {
                throw new ActivityException(
                        EmailErrors.ConnectionRefused,
                        R.ErrorConnectionRefused);
            }
            else if (message.Contains("the specified message is out of range"))
            {
                throw new ActivityException(
                    EmailErrors.MessageDoesNotExist,
                    R.ErrorMessageDoesNotExist);
            }
            else if (message.Contains("timeout exceeded"))
            {
                throw new ActivityException(
                    EmailErrors.TimeOut,
                    R.ErrorTimeOut);
            }
            else if (message.Contains("server's certificate was rejected by the verifier"))
            {
                throw new ActivityException(
                    EmailErrors.CertificationError,
                    R.ErrorInvalidCertificate);
            }
            else if (message.Contains("need mail command"))
            {
                throw new ActivityException(
                    EmailErrors.WrongFromEmail,
                    R.ErrorWrongFromEmail);
            }
            else if (message.Contains("the remote server returned an error: (401) unauthorized"))
            {
                throw new ActivityException(
                    EmailErrors.UnauthorizedAccess,
                    R.ErrorUnauthorizedAccess);
            }
            else if (message.Contains("invalid uri: the format of the uri could not be determined") ||
                     message.Contains("the remote server returned an error: (404) not found") ||
                     message.Contains("the remote name could not be resolved"))
            {
                // Three different texts map to InvalidURI: a malformed URI, an HTTP 404 reply and
                // an unresolved remote name.
                throw new ActivityException(
                    EmailErrors.InvalidURI,
                    R.ErrorInvalidURI);
            }

            // An unmatched message still throws, with the original message text, not lowercased,
            // placed into the EmailFailed error.
            throw new ActivityException(
                    EmailErrors.EmailFailed,
                    R.ErrorEmailFailed_f,
                    new object[] { e.Message });
        }

        /// <summary>
        /// Gets the message construct.
        /// </summary>
        /// <param name="binder">The binder.</param>
        protected MessageConstruct GetMessageConstruct(SendMessageBinder binder)
        {
            // File references are checked first, so a missing attachment or body file fails before
            // any message field is copied.
            var construct = new MessageConstruct();

            String[] files_list;
            String[] attachments;

            if (!String.IsNullOrEmpty(binder.Attach))
            {
                // Attach holds paths separated by semicolons. Each one is checked on its own, but
                // the whole string is passed through unchanged as AttachmentPath at the end.
                attachments = binder.Attach.Split(';');
                foreach(String attach in attachments)
                {
                    // A path that does not exist is an error only when it holds no * or ?
                    // wildcard. A wildcard path goes on to the match check below.
                    if (!File.Exists(attach) && !attach.Contains("*") && !attach.Contains("?"))
                    {
                        throw new ActivityException(
                            EmailErrors.FileNotExist,
                            R.ErrorFileNotExist_f,
                            new object[] { attach });
                    }

                    // Each entry is split into a folder and a file pattern and then matched. For
                    // C:\out\*.pdf the folder is C:\out and the pattern is *.pdf. If no file
                    // matches, AttachmentsNotFound is thrown, naming the entry.
                    files_list = Directory.GetFiles(Path.GetDirectoryName(attach), Path.GetFileName(attach));

                    if (files_list == null || files_list.Length == 0)
                    {
                        throw new ActivityException(
                            EmailErrors.AttachmentsNotFound,
                            R.ErrorFilesNotFound_f,
                            new object[] { attach });
                    }
                }
            }

            construct.From = binder.RFrom;
            construct.To = binder.RTo;

            // The subject is passed through EmailCharacterWhiteList, and a null or empty subject
            // becomes an empty string.
            if (!String.IsNullOrEmpty(binder.Subject))
                construct.Subject = EmailCharacterWhiteList(binder.Subject);
            else
                construct.Subject = String.Empty;

            construct.Body = binder.Body;
            construct.IsBodyFile = binder.UseBodyFile;

            // With UseBodyFile, Body holds the body file path and replaces the text set above. An
            // empty path is not checked; a path that is given but missing throws FileNotExist.
            if (binder.UseBodyFile)
            {
                if (!String.IsNullOrEmpty(binder.BodyFile) && !File.Exists(binder.BodyFile))
                {
                    throw new ActivityException(
                        EmailErrors.FileNotExist,
                        R.ErrorFileNotExist_f,
                        new object[] { binder.BodyFile });
                }

                construct.Body = binder.BodyFile;
            }

            construct.IsHTML = binder.IsHTML;
            construct.CC = binder.Cc;
            construct.ReplyTo = binder.ReplyTo;
            construct.BCC = binder.Bcc;
            construct.XMailer = binder.XMailer;
            // Priority and sensitivity are passed as lowercased enum names.
            construct.Importance = binder.Priority.ToString().ToLower();
            construct.Sensitivity = binder.Sensitivity.ToString().ToLower();
            construct.IsReadReceiptRequested = binder.ReadReceipt;
            construct.IsDeliveryReceiptRequested = binder.RequestDelivery;
            construct.CustomHeaders = binder.CustomHeaders;
            construct.AttachmentPath = binder.Attach;

            return construct;
        }

        /// <summary>
        /// Emails the character white list.
        /// </summary>
        /// <param name="subject">The subject.</param>
        static string EmailCharacterWhiteList(string subject)
        {
            // Null passes through as null. The only caller in this class passes only non-empty
            // subjects.
            if (subject == null)
                return null;

            var builder = new StringBuilder();

            // The loop works on single UTF-16 units, so a character stored as a surrogate pair
            // fails the ranges and is dropped whole. For "Hi\r\nthere" the CR and LF fall below
            // U+0020 and the result is "Hithere".
            for (int i = 0; i < subject.Length; i++)
            {
                char c = subject[i];

                // \u0009 (control-009), \u0020 - \uD7FF, \uE000 - \uFFFD
                if (c >= '\u0020' && c <= '\uD7FF' ||
                    c >= '\uE000' && c <= '\uFFFD' ||
                    c == '\u0009')
                {
                    builder.Append(c);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Gets the message filter.
        /// </summary>
        /// <param name="binder">The binder.</param>
        protected MessageFilter GetMessageFilter(IFilterBinder binder)
        {
            // UseFilter starts false. It is switched on by either date flag or by any non-empty
            // text or tri-state field, so a binder with no criteria gives a filter marked as
            // unused.
            var filter = new MessageFilter();

            filter.UseFilter = false;

            filter.From = binder.From;
            filter.To = binder.To;
            filter.Subject = binder.Subject;
            filter.Body = binder.Body;
            filter.CC = binder.Cc;

            // Undefined becomes an empty HasAttachment, meaning no condition. Any other value is
            // passed as its lowercased enum name; HasBeenRead below follows the same rule.
            if (binder.HasAttachments != BoolFilter.Undefined)
                filter.HasAttachment = binder.HasAttachments.ToString().ToLower();
            else
                filter.HasAttachment = String.Empty;

            if (binder.HasRead != BoolFilter.Undefined)
                filter.HasBeenRead = binder.HasRead.ToString().ToLower();
            else
                filter.HasBeenRead = String.Empty;

            filter.UseNewerThanDate = binder.HasIfNewerThan;
            filter.UseOlderThanDate = binder.HasIfOlderThan;

            if (filter.UseNewerThanDate)
            {
                filter.UseFilter = true;
                // A date expression is read only when its flag is set. Convert.ToDateTime parses
                // it using the current culture and throws on text it cannot parse.
                filter.NewerThanDate = Convert.ToDateTime(binder.IfNewerThan.DateTimeExpression);
            }

            if (filter.UseOlderThanDate)
            {
                filter.UseFilter = true;
                filter.OlderThanDate = Convert.ToDateTime(binder.IfOlderThan.DateTimeExpression);
            }

            // Either date flag has already set UseFilter. This check adds the five text fields and
            // the two tri-state strings.
            if (!String.IsNullOrEmpty(filter.From) ||
                !String.IsNullOrEmpty(filter.To) ||
                !String.IsNullOrEmpty(filter.Subject) ||
                !String.IsNullOrEmpty(filter.Body) ||
                !String.IsNullOrEmpty(filter.CC) ||
                !String.IsNullOrEmpty(filter.HasAttachment) ||
                !String.IsNullOrEmpty(filter.HasBeenRead))
                filter.UseFilter = true;

            return filter;
        }
    }
}
