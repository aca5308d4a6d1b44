// Stand-in for an Exchange server, for runs and tests: HTTP on 127.0.0.1:8080 and :80, Basic
// authentication for alice and bob (password secret), EWS at /EWS/Exchange.asmx, WebDAV at
// /exchange/MAILBOX/..., auto discovery at /autodiscover/autodiscover.xml.
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ExchangeServer
{
    /// <summary>
    /// Lets in a user the store knows only with the one password "secret" sent as Basic
    /// credentials, whereas a real server checks each account's own credentials. It answers
    /// autodiscover without reading the request, returning just an EWS address on port 8080 of the
    /// requested host, whereas the real service builds its reply from the posted email address.
    /// </summary>
    public static class Program
    {
        public static void Main(String[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.ClearProviders();
            var app = builder.Build();
            app.Urls.Add("http://127.0.0.1:8080");
            app.Urls.Add("http://127.0.0.1:80");
            app.Run(Handle);
            app.Run();
        }

        private static async Task Handle(HttpContext context)
        {
            String user = LoggedOnUser(context.Request);
            if (user == null)
            {
                context.Response.StatusCode = 401;
                context.Response.Headers["WWW-Authenticate"] = "Basic realm=\"Exchange\"";
                return;
            }

            var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            String path = context.Request.Path.Value ?? String.Empty;
            lock (MailStore.Lock)
            {
                if (path.StartsWith("/EWS/", StringComparison.OrdinalIgnoreCase))
                    Answer(context, 200, "text/xml", EwsDoor.Handle(user, Encoding.UTF8.GetString(body.ToArray())));
                else if (path.StartsWith("/exchange/", StringComparison.OrdinalIgnoreCase))
                    WebDavDoor.Handle(context, body.ToArray());
                else if (path.StartsWith("/autodiscover/", StringComparison.OrdinalIgnoreCase))
                    Answer(context, 200, "text/xml", String.Format(AutodiscoverAnswer, context.Request.Host.Host));
                else
                    Answer(context, 404, "text/plain", "Not found");
            }
        }

        private const String AutodiscoverAnswer =
            "<Autodiscover xmlns=\"http://schemas.microsoft.com/exchange/autodiscover/responseschema/2006\">" +
            "<Response xmlns=\"http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a\">" +
            "<Account><AccountType>email</AccountType><Action>settings</Action><Protocol><Type>EXCH</Type>" +
            "<EwsUrl>http://{0}:8080/EWS/Exchange.asmx</EwsUrl></Protocol></Account></Response></Autodiscover>";

        public static void Answer(HttpContext context, int status, String type, String text)
        {
            context.Response.StatusCode = status;
            if (text == null)
                return;
            context.Response.ContentType = type + "; charset=utf-8";
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.Body.WriteAsync(bytes, 0, bytes.Length).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The user of a Basic Authorization header ("DOMAIN\user" and "user@domain" name the same
        /// user) whose password is right, else null.
        /// </summary>
        private static String LoggedOnUser(HttpRequest request)
        {
            String header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return null;
            String[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':', 2);
            String user = MailStore.User(pair[0].Substring(pair[0].IndexOf('\\') + 1));
            return user != null && pair.Length == 2 && pair[1] == "secret" ? user : null;
        }
    }
}
