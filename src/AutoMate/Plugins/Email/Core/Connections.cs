/*
 * Builds connections from the server constructs and rewrites their failures into fixed wordings.
 * Open sets up a MailKit client, connects, narrows the authentication mechanisms and logs on,
 * while CreateHttpClient builds the HttpClient whose requests go through Send. Open and Send both
 * pass exceptions through Translate, which searches the inner-exception chain and returns an
 * IOException with a set message, or the original exception when nothing matches. Credential and
 * SchemeCredentials supply logon details, and give none when the user name is empty.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Constructs;
using MailKit;
using MailKit.Net.Proxy;
using MailKit.Security;

namespace AutoMate.Plugins.Email.Core
{
    /// <summary>
    /// Opens the clients' connections as their constructs say, and words their failures as the
    /// steps' error mapping reads them.
    /// </summary>
    public static class Connections
    {
        /// <summary>
        /// Connects and logs on an SMTP, IMAP or POP3 client: security, certificates, proxy,
        /// timeout and the authentication type.
        /// </summary>
        public static void Open(MailService service, ServerConstruct server)
        {
            // Timeout is in seconds and MailKit's in milliseconds, so 30 becomes 30000; zero or
            // less keeps the client's own timeout.
            if (server.Timeout > 0)
                service.Timeout = server.Timeout * 1000;
            if (server.IgnoreServerCertificate)
                service.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            // The PKCS#12 file is loaded before the try block, so a wrong path or passphrase
            // throws untranslated.
            if (!String.IsNullOrEmpty(server.CertificatePath))
                service.ClientCertificates = new X509CertificateCollection { X509CertificateLoader.LoadPkcs12FromFile(server.CertificatePath, server.CertificatePassphrase) };
            // Only a Manual proxy is used, and always as an HTTP proxy; with no proxy user name it
            // gets no credential.
            if (server.Proxy != null && server.Proxy.Type == ProxyType.Manual)
                service.ProxyClient = new HttpProxyClient(server.Proxy.Server, server.Proxy.Port, Credential(server.Proxy.Username, server.Proxy.Password, null));

            // Any Security value other than implicit or explicit, null included, connects without
            // TLS.
            var security = server.Security == "implicit" ? SecureSocketOptions.SslOnConnect :
                           server.Security == "explicit" ? SecureSocketOptions.StartTls : SecureSocketOptions.None;
            try
            {
                service.Connect(server.Server, server.Port, security);
                // This runs after Connect because the mechanisms are those the server announced.
                // Removing all but the configured one, compared ignoring case, leaves Authenticate
                // only that one to use. Blank or auto keeps the server's list.
                if (!String.IsNullOrEmpty(server.AuthenticationType) && !server.AuthenticationType.Equals("auto", StringComparison.OrdinalIgnoreCase))
                    service.AuthenticationMechanisms.RemoveWhere(m => !m.Equals(server.AuthenticationType, StringComparison.OrdinalIgnoreCase));
                if (!String.IsNullOrEmpty(server.UserName))
                    service.Authenticate(server.UserName, server.Password ?? String.Empty);
            }
            catch (Exception e)
            {
                // Connect and logon failures leave as Translate words them; a refused connection,
                // for example, becomes the "actively refused" IOException.
                throw Translate(e);
            }
        }

        /// <summary>
        /// An HTTP client for an Exchange server: credentials for the chosen authentication, the
        /// server certificate check, redirects, proxy and timeout.
        /// </summary>
        public static HttpClient CreateHttpClient(ExchangeServerConstruct server)
        {
            var handler = new HttpClientHandler();
            handler.AllowAutoRedirect = server.AllowRedirection;
            handler.PreAuthenticate = true;
            // A blank type means basic; SchemeCredentials compares it with each server challenge.
            String scheme = String.IsNullOrEmpty(server.AuthenticationType) ? "basic" : server.AuthenticationType;
            handler.Credentials = new SchemeCredentials(scheme, Credential(server.UserName, server.Password, server.DomainName));
            if (server.IgnoreServerCertificate)
                handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => true;
            // Type None turns off any proxy, Manual sets one, and any other type keeps the
            // handler's default proxy.
            if (server.Proxy != null && server.Proxy.Type == ProxyType.None)
                handler.UseProxy = false;
            if (server.Proxy != null && server.Proxy.Type == ProxyType.Manual)
                handler.Proxy = new WebProxy(server.Proxy.Server, server.Proxy.Port) { Credentials = Credential(server.Proxy.Username, server.Proxy.Password, null) };

            var client = new HttpClient(handler);
            if (server.Timeout > 0)
                client.Timeout = TimeSpan.FromSeconds(server.Timeout);
            return client;
        }

        /// <summary>
        /// Sends a request and returns the answer's content; an error status fails as
        /// "The remote server returned an error: (code) reason."
        /// </summary>
        public static byte[] Send(HttpClient client, HttpRequestMessage request)
        {
            HttpResponseMessage response;
            try
            {
                // This blocks on the async send. Lookup, socket and timeout failures go to
                // Translate, whose not-found message names the request's host.
                response = client.SendAsync(request).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                throw Translate(e, "The remote name could not be resolved: '" + request.RequestUri.Host + "'");
            }

            // An error status becomes, for example, "The remote server returned an error: (404)
            // Not Found."; the body is not read.
            if (!response.IsSuccessStatusCode)
            {
                throw new WebException(String.Format("The remote server returned an error: ({0}) {1}.",
                    (int)response.StatusCode, response.ReasonPhrase));
            }
            return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Words a failure as the error mapping of the steps knows it (a name that does not
        /// resolve as notFound says); others pass as they are.
        /// </summary>
        public static Exception Translate(Exception e, String notFound = "No such host is known.")
        {
            // The checks run in this order, so a chain holding both an authentication error and a
            // socket error reports authentication.
            var socket = Inner<SocketException>(e);
            if (Inner<AuthenticationException>(e) != null)
                return new IOException("Authentication unsuccessful: " + e.Message, e);
            if (Inner<SslHandshakeException>(e) != null)
                return new IOException("The server's certificate was rejected by the verifier. " + e.Message, e);
            // HttpClient timeouts surface as a cancellation exception, so they count as timeouts,
            // like a socket TimedOut.
            if (Inner<TimeoutException>(e) != null || Inner<OperationCanceledException>(e) != null ||
                (socket != null && socket.SocketErrorCode == SocketError.TimedOut))
                return new IOException("Timeout exceeded.", e);
            if (socket != null && socket.SocketErrorCode == SocketError.ConnectionRefused)
                return new IOException("No connection could be made because the target machine actively refused it.", e);
            // Three lookup codes count as an unknown host; through Send this gives "The remote
            // name could not be resolved: 'host'".
            if (socket != null && (socket.SocketErrorCode == SocketError.HostNotFound || socket.SocketErrorCode == SocketError.NoData || socket.SocketErrorCode == SocketError.TryAgain))
                return new IOException(notFound, e);
            return e;
        }

        private static T Inner<T>(Exception e) where T : Exception
        {
            for (; e != null; e = e.InnerException)
            {
                if (e is T)
                    return (T)e;
            }
            return null;
        }

        private static NetworkCredential Credential(String user, String password, String domain)
        {
            // No user name means no credential at all; a null password or domain becomes empty.
            return String.IsNullOrEmpty(user) ? null : new NetworkCredential(user, password ?? String.Empty, domain ?? String.Empty);
        }

        /// <summary>
        /// Hands the credential to the one authentication scheme chosen, on any host.
        /// </summary>
        private class SchemeCredentials : ICredentials
        {
            private readonly String scheme;
            private readonly NetworkCredential credential;

            public SchemeCredentials(String scheme, NetworkCredential credential)
            {
                this.scheme = scheme;
                this.credential = credential;
            }

            /// <summary>
            /// The handler calls this for each challenge. Only the configured scheme, compared
            /// ignoring case, gets the credential, so with ntlm configured a Basic challenge
            /// receives null.
            /// </summary>
            public NetworkCredential GetCredential(Uri uri, String authType)
            {
                return authType.Equals(this.scheme, StringComparison.OrdinalIgnoreCase) ? this.credential : null;
            }
        }
    }
}
