// Stand-in for an Exchange server: the WebDAV door at /exchange/MAILBOX/FOLDER/ITEM.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;

namespace ExchangeServer
{
    /// <summary>
    /// Keeps each item's WebDAV properties and MIME content as they were sent and returns them,
    /// with the store's receive time; a message moved to the submission URI is delivered.
    /// </summary>
    public static class WebDavDoor
    {
        private static readonly XNamespace D = "DAV:";

        public static void Handle(HttpContext context, byte[] body)
        {
            var request = context.Request;
            String[] parts = request.Path.Value.Split('/', StringSplitOptions.RemoveEmptyEntries);
            String user = parts.Length > 1 ? MailStore.User(parts[1]) : null;
            var folder = parts.Length > 2 ? MailStore.Folder(user, parts[2]) : null;
            if (folder == null)
            {
                Program.Answer(context, 404, "text/plain", "Not found");
                return;
            }
            String name = parts.Length > 3 ? parts[3] : null;
            var item = name == null ? null : folder.FirstOrDefault(i => i.Name == name);

            switch (request.Method)
            {
                case "PROPFIND":
                    var items = name != null ? (item == null ? null : new[] { item }) :
                        request.Headers["Depth"] == "0" ? new StoredItem[0] : folder.ToArray();
                    if (items == null)
                        Program.Answer(context, 404, "text/plain", "Not found");
                    else
                        Program.Answer(context, 207, "text/xml", new XElement(D + "multistatus",
                            new XElement(D + "response", new XElement(D + "href", Href(parts, null)),
                                new XElement(D + "propstat", new XElement(D + "prop", new XElement(D + "resourcetype", new XElement(D + "collection"))))),
                            items.Select(i => Response(parts, i))).ToString());
                    return;
                case "PROPPATCH":
                    if (item == null)
                        folder.Add(item = new StoredItem { Name = name });
                    var update = XDocument.Load(new MemoryStream(body)).Root;
                    foreach (XElement prop in update.Elements(D + "set").Elements(D + "prop").Elements())
                        item.Props[prop.Name.NamespaceName + prop.Name.LocalName] = prop.Value;
                    foreach (XElement prop in update.Elements(D + "remove").Elements(D + "prop").Elements())
                        item.Props.Remove(prop.Name.NamespaceName + prop.Name.LocalName);
                    Program.Answer(context, 207, "text/xml", new XElement(D + "multistatus", Response(parts, item)).ToString());
                    return;
                case "PUT":
                    if (item == null)
                        folder.Add(item = new StoredItem { Name = name });
                    item.Mime = body;
                    Program.Answer(context, 201, "text/plain", null);
                    return;
            }

            if (item == null)
            {
                Program.Answer(context, 404, "text/plain", "Not found");
                return;
            }
            switch (request.Method)
            {
                case "GET":
                    context.Response.ContentType = "message/rfc822";
                    context.Response.Body.WriteAsync(item.Mime ?? new byte[0]).AsTask().GetAwaiter().GetResult();
                    return;
                case "DELETE":
                    folder.Remove(item);
                    Program.Answer(context, 204, "text/plain", null);
                    return;
                case "MOVE":
                    String[] target = Uri.UnescapeDataString(new Uri(request.Headers["Destination"]).AbsolutePath).Split('/', StringSplitOptions.RemoveEmptyEntries);
                    if (target.Length > 2 && target[2] == "##DavMailSubmissionURI##")
                    {
                        folder.Remove(item);
                        MailStore.Deliver(item.Mime, user, true);
                        Program.Answer(context, 201, "text/plain", null);
                        return;
                    }
                    var to = target.Length > 3 ? MailStore.Folder(MailStore.User(target[1]), target[2]) : null;
                    if (to == null)
                    {
                        Program.Answer(context, 409, "text/plain", "No such folder");
                        return;
                    }
                    folder.Remove(item);
                    item.Name = target[3];
                    to.Add(item);
                    Program.Answer(context, 201, "text/plain", null);
                    return;
            }
            Program.Answer(context, 405, "text/plain", "Method not allowed");
        }

        private static String Href(String[] parts, StoredItem item)
        {
            return "/exchange/" + parts[1] + "/" + Uri.EscapeDataString(parts[2]) + "/" + (item == null ? String.Empty : Uri.EscapeDataString(item.Name));
        }

        /// <summary>An item's properties as they were set, and its receive time.</summary>
        private static XElement Response(String[] parts, StoredItem item)
        {
            var prop = new XElement(D + "prop", item.Props.Select(p => new XElement(Name(p.Key), p.Value)));
            prop.Add(new XElement(XName.Get("datereceived", "urn:schemas:httpmail:"), item.Received.ToString("yyyy-MM-ddTHH:mm:ssZ")));
            return new XElement(D + "response", new XElement(D + "href", Href(parts, item)),
                new XElement(D + "propstat", prop, new XElement(D + "status", "HTTP/1.1 200 OK")));
        }

        private static XName Name(String key)
        {
            int split = key.LastIndexOfAny(new[] { ':', '/' }) + 1;
            return XName.Get(key.Substring(split), key.Substring(0, split));
        }
    }
}
