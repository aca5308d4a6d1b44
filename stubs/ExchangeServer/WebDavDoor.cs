// Stand-in for an Exchange server: the WebDAV door at /exchange/MAILBOX/FOLDER/ITEM, where a
// folder may be a path ("Inbox/Projects").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;

namespace ExchangeServer
{
    /// <summary>
    /// Keeps each item's WebDAV properties and MIME content (of an upload typed message/rfc822) as
    /// they were sent and returns them, with the store's receive time; dates must be typed
    /// dateTime.tz; a message moved to the submission URI is delivered.
    /// </summary>
    public static class WebDavDoor
    {
        /// <summary>
        /// Echoes back exactly the properties a PROPPATCH set, plus the receive time, and ignores
        /// the property list a PROPFIND asks for, whereas a real server computes an item's
        /// properties and returns those requested. Methods other than PROPFIND, PROPPATCH, PUT,
        /// GET, DELETE and MOVE, such as SEARCH, get 405 here.
        /// </summary>
        private static readonly XNamespace D = "DAV:";
        private static readonly XNamespace Types = "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882/";

        public static void Handle(HttpContext context, byte[] body)
        {
            var request = context.Request;
            String[] parts;
            String path, name;
            var folder = Locate(request.Path.Value, out parts, out path, out name);
            if (folder == null)
            {
                Program.Answer(context, 404, "text/plain", "Not found");
                return;
            }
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
                            new XElement(D + "response", new XElement(D + "href", Href(parts, path, null)),
                                new XElement(D + "propstat", new XElement(D + "prop", new XElement(D + "resourcetype", new XElement(D + "collection"))))),
                            items.Select(i => Response(parts, path, i))).ToString());
                    return;
                case "PROPPATCH":
                    // Only set elements are applied; remove elements, which WebDAV PROPPATCH uses
                    // to delete properties, are ignored by this stub.
                    var props = XDocument.Load(new MemoryStream(body)).Root.Elements(D + "set").Elements(D + "prop").Elements().ToList();
                    if (props.Any(p => new[] { "dtstart", "dtend", "commonstart", "commonend" }.Contains(p.Name.LocalName) &&
                        ((String)p.Attribute(Types + "dt") != "dateTime.tz" || !MailStore.IsDateTime(p.Value))))
                    {
                        Program.Answer(context, 400, "text/plain", "A date is not typed dateTime.tz");
                        return;
                    }
                    if (item == null)
                        folder.Add(item = new StoredItem { Name = name });
                    foreach (XElement prop in props)
                        item.Props[prop.Name.NamespaceName + prop.Name.LocalName] = prop.Value;
                    Program.Answer(context, 207, "text/xml", new XElement(D + "multistatus", Response(parts, path, item)).ToString());
                    return;
                case "PUT":
                    if (item == null)
                        folder.Add(item = new StoredItem { Name = name });
                    item.Mime = (request.ContentType ?? String.Empty).StartsWith("message/rfc822") ? body : null;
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
                    String[] target;
                    String targetName;
                    var to = Locate(PathString.FromUriComponent(new Uri(request.Headers["Destination"])).Value, out target, out _, out targetName);
                    if (target.Length > 2 && target[2] == "##DavMailSubmissionURI##" && item.Mime != null)
                    {
                        folder.Remove(item);
                        MailStore.Deliver(item.Mime, MailStore.User(parts[1]), true);
                        Program.Answer(context, 201, "text/plain", null);
                        return;
                    }
                    if (to == null || targetName == null)
                    {
                        Program.Answer(context, 409, "text/plain", "No such folder, or not a message");
                        return;
                    }
                    // The Overwrite header, which WebDAV MOVE honours, is never read here; the
                    // item joins the target folder even when an item there already has that name.
                    folder.Remove(item);
                    item.Name = targetName;
                    to.Add(item);
                    Program.Answer(context, 201, "text/plain", null);
                    return;
            }
            Program.Answer(context, 405, "text/plain", "Method not allowed");
        }

        /// <summary>
        /// The folder of a path /exchange/MAILBOX/FOLDER[/ITEM] (null when the store has none),
        /// with the path's segments, the folder's path and the item's name (null for the folder).
        /// </summary>
        private static List<StoredItem> Locate(String url, out String[] parts, out String path, out String name)
        {
            parts = url.Split('/', StringSplitOptions.RemoveEmptyEntries);
            String user = parts.Length > 1 ? MailStore.User(parts[1]) : null;
            path = String.Join("/", parts.Skip(2));
            name = null;
            var folder = MailStore.Folder(user, path);
            if (folder == null && parts.Length > 3)
            {
                path = String.Join("/", parts.Skip(2).Take(parts.Length - 3));
                name = parts[parts.Length - 1];
                folder = MailStore.Folder(user, path);
            }
            return folder;
        }

        private static String Href(String[] parts, String path, StoredItem item)
        {
            return "/exchange/" + parts[1] + "/" + String.Join("/", path.Split('/').Select(Uri.EscapeDataString)) + "/" +
                (item == null ? String.Empty : Uri.EscapeDataString(item.Name));
        }

        /// <summary>An item's properties as they were set, and its receive time.</summary>
        private static XElement Response(String[] parts, String path, StoredItem item)
        {
            var prop = new XElement(D + "prop", item.Props.Select(p => new XElement(Name(p.Key), p.Value)));
            prop.Add(new XElement(XName.Get("datereceived", "urn:schemas:httpmail:"), item.Received.ToString("yyyy-MM-ddTHH:mm:ssZ")));
            return new XElement(D + "response", new XElement(D + "href", Href(parts, path, item)),
                new XElement(D + "propstat", prop, new XElement(D + "status", "HTTP/1.1 200 OK")));
        }

        private static XName Name(String key)
        {
            int split = key.LastIndexOfAny(new[] { ':', '/' }) + 1;
            return XName.Get(key.Substring(split), key.Substring(0, split));
        }
    }
}
