/*
 * Talks to Exchange over WebDAV with one HttpClient, and every call goes through Request, which
 * adds the Translate, Depth and Destination headers. Listing a folder gives each item's absolute
 * URL with its raw properties. ListObjects projects these through the Fields table onto column
 * names, and MessageIds keeps the items that are not appointments, contacts or tasks. MessageIds
 * caches those properties in messages for Received and IsRead. Creates and updates both write
 * through Patch, while sending PUTs a draft and then MOVEs it. Connect must run first, because it
 * creates the client that Request uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Constructs;
using AutoMate.Plugins.Email.Core;
using MimeKit;

namespace AutoMate.Plugins.Email.Exchange
{
    /// <summary>
    /// Exchange WebDAV under the mailbox URL: PROPFIND lists a folder's items with their
    /// properties, PROPPATCH creates and changes them, GET (Translate: f) reads a message's source,
    /// MOVE and DELETE move and delete, and a message is sent by PUT into Drafts, then MOVE to the
    /// submission URI. An item's ID is its URL; emails are read in the current folder (the Inbox
    /// unless set).
    /// </summary>
    public class WebdavClient : ExchangeMailbox
    {
        /// <summary>
        /// D is the DAV: namespace for the request and response elements.
        /// </summary>
        private static readonly XNamespace D = "DAV:";
        /// <summary>
        /// Types holds the dt attribute that Patch puts on date properties.
        /// </summary>
        private static readonly XNamespace Types = "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882/";

        /// <summary>
        /// Each kind's columns: the WebDAV property that holds it and the name users type for it.
        /// </summary>
        private static readonly Dictionary<ExchangeObjectType, String[][]> Fields = new Dictionary<ExchangeObjectType, String[][]>
        {
            { ExchangeObjectType.Appointment, new[] {
                new[] { "Subject", "urn:schemas:httpmail:subject", "Subject" }, new[] { "Body", "urn:schemas:httpmail:textdescription", "Body" },
                new[] { "Location", "urn:schemas:calendar:location", "Location" },
                new[] { "StartTime", "urn:schemas:calendar:dtstart", "StartDate" }, new[] { "EndTime", "urn:schemas:calendar:dtend", "EndDate" } } },
            { ExchangeObjectType.Contact, new[] {
                new[] { "First", "urn:schemas:contacts:givenName", "GivenName" }, new[] { "Last", "urn:schemas:contacts:sn", "Surname" },
                new[] { "Company", "urn:schemas:contacts:o", "Organization" }, new[] { "Email", "urn:schemas:contacts:email1", "Email1" },
                new[] { "BusinessPhone", "urn:schemas:contacts:telephoneNumber", "TelephoneNumber" },
                new[] { "ZIPOrPostalCode", "urn:schemas:contacts:postalcode", "PostalCode" },
                new[] { "CountryOrRegion", "urn:schemas:contacts:co", "Country" } } },
            { ExchangeObjectType.Task, new[] {
                new[] { "Subject", "urn:schemas:httpmail:subject", "Subject" }, new[] { "Body", "urn:schemas:httpmail:textdescription", "Body" },
                new[] { "StartDate", "http://schemas.microsoft.com/mapi/commonstart", "CommonStart" },
                new[] { "DueDate", "http://schemas.microsoft.com/mapi/commonend", "CommonEnd" } } }
        };

        /// <summary>
        /// Holds each kind's folder name and content class; the content classes also keep these
        /// items out of the email list.
        /// </summary>
        private static readonly Dictionary<ExchangeObjectType, String[]> Kinds = new Dictionary<ExchangeObjectType, String[]>
        {
            { ExchangeObjectType.Appointment, new[] { "Calendar", "urn:content-classes:appointment" } },
            { ExchangeObjectType.Contact, new[] { "Contacts", "urn:content-classes:person" } },
            { ExchangeObjectType.Task, new[] { "Tasks", "urn:content-classes:task" } }
        };

        /// <summary>
        /// Filled by MessageIds and read by Received and IsRead, which fall back when an ID was not
        /// listed by the last MessageIds call.
        /// </summary>
        private Dictionary<String, Dictionary<XName, String>> messages = new Dictionary<String, Dictionary<XName, String>>();

        public WebdavClient(ExchangeServerConstruct server) : base(server)
        {
        }

        /// <summary>Reads the current folder to check the logon.</summary>
        public override void Connect()
        {
            // Client must be set before any other call, since Request hands it to
            // Connections.Send.
            this.Client = Connections.CreateHttpClient(this.Server);
            this.Request("PROPFIND", this.FolderUrl(this.Server.CurrentFolder), "0", null, null);
        }

        public override void SendEmail(MessageConstruct message)
        {
            var mime = new MemoryStream();
            MimeMapping.ToMime(message).WriteTo(mime);
            // A random GUID in "N" form plus ".eml" gives the draft a fresh URL, so the PUT makes
            // a new item.
            String draft = this.FolderUrl("Drafts") + Guid.NewGuid().ToString("N") + ".eml";
            var content = new ByteArrayContent(mime.ToArray());
            content.Headers.ContentType = new MediaTypeHeaderValue("message/rfc822");
            this.Request("PUT", draft, null, content, null);
            // Moves the draft to the escaped submission URI under the mailbox URL, and the move
            // sends it.
            this.Request("MOVE", draft, null, null, this.Server.MailBoxURL.TrimEnd('/') + "/" + Uri.EscapeDataString("##DavMailSubmissionURI##") + "/");
        }

        protected override String ColumnName(ExchangeObjectType type, String name)
        {
            // Each Fields row is column, WebDAV property and user name. For a contact, "surname"
            // finds the row by its third entry and yields "Last"; names with no row, and every
            // name for a kind with no Fields entry, pass through unchanged.
            var field = Fields.ContainsKey(type) ? Fields[type].FirstOrDefault(f => f[2].Equals(name, StringComparison.OrdinalIgnoreCase)) : null;
            return field != null ? field[0] : name;
        }

        protected override IList<String> MessageIds()
        {
            // An item with no contentclass yields null, matches no kind, and stays in the list.
            this.messages = this.List(this.Server.CurrentFolder)
                .Where(m => !Kinds.Values.Any(k => k[1] == m.Value.GetValueOrDefault(D + "contentclass"))).ToDictionary(m => m.Key, m => m.Value);
            return this.messages.Keys.ToList();
        }

        protected override MimeMessage GetMime(String id)
        {
            // The raw message source comes back because Request sets Translate: f.
            return MimeMessage.Load(new MemoryStream(this.Request("GET", id, null, null, null)));
        }

        protected override DateTime Received(String id, MimeMessage message)
        {
            String received;
            // datereceived is parsed by DateTime.Parse in the current culture; without it, the
            // MIME Date header is used.
            return this.messages.ContainsKey(id) && this.messages[id].TryGetValue(XName.Get("datereceived", "urn:schemas:httpmail:"), out received) ?
                DateTime.Parse(received) : message.Date.DateTime;
        }

        protected override bool IsRead(String id)
        {
            String read;
            // Only the exact value "1" counts as read.
            return this.messages.ContainsKey(id) && this.messages[id].TryGetValue(XName.Get("read", "urn:schemas:httpmail:"), out read) && read == "1";
        }

        protected override void Delete(IList<String> ids)
        {
            // Sends one DELETE per ID, in list order.
            foreach (String id in ids)
                this.Request("DELETE", id, null, null, null);
        }

        protected override List<Dictionary<String, String>> ListObjects(ExchangeObjectType type)
        {
            var objects = new List<Dictionary<String, String>>();
            // Kinds has no Email entry, which fits Find sending emails through MessageIds instead.
            foreach (var item in this.List(Kinds[type][0]))
            {
                var values = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase) { { "ID", item.Key } };
                foreach (String[] field in Fields[type])
                    values[field[0]] = item.Value.TryGetValue(Name(field[1]), out var value) ? value : String.Empty;
                objects.Add(values);
            }
            return objects;
        }

        protected override String CreateObject(ExchangeObjectType type, Dictionary<String, String> values)
        {
            // The new item's URL, made under the kind's folder, is also the ID that is returned.
            String url = this.FolderUrl(Kinds[type][0]) + Guid.NewGuid().ToString("N") + ".eml";
            // contentclass travels in the values, so Patch writes it alongside the fields.
            values["contentclass"] = Kinds[type][1];
            this.Patch(url, type, values);
            return url;
        }

        /// <summary>Changes an item that is there (PROPPATCH alone would create a missing one).</summary>
        protected override void UpdateObject(String id, ExchangeObjectType type, Dictionary<String, String> values)
        {
            this.Request("PROPFIND", id, "0", null, null);
            this.Patch(id, type, values);
        }

        /// <summary>Sets the item's properties, dates typed as dateTime.tz.</summary>
        private void Patch(String id, ExchangeObjectType type, Dictionary<String, String> values)
        {
            var prop = new XElement(D + "prop");
            // Only columns found in Fields and present in values are written; other keys are
            // ignored, apart from contentclass.
            foreach (String[] field in Fields[type].Where(f => values.ContainsKey(f[0])))
                prop.Add(new XElement(Name(field[1]), DateColumns.Contains(field[0]) ? new XAttribute(Types + "dt", "dateTime.tz") : null, values[field[0]]));
            if (values.ContainsKey("contentclass"))
                prop.Add(new XElement(D + "contentclass", values["contentclass"]));
            var update = new XElement(D + "propertyupdate", new XElement(D + "set", prop));
            this.Request("PROPPATCH", id, null, new StringContent(update.ToString(), Encoding.UTF8, "text/xml"), null);
        }

        protected override String MoveObject(String id, String folder)
        {
            // Keeps the item's last URL segment, so ".../Calendar/abc.eml" moved to "Archive"
            // becomes FolderUrl("Archive") + "abc.eml".
            String target = this.FolderUrl(folder) + id.Substring(id.TrimEnd('/').LastIndexOf('/') + 1);
            this.Request("MOVE", id, null, null, target);
            return target;
        }

        /// <summary>The items of a folder (Depth 1), each by its URL with its properties.</summary>
        private Dictionary<String, Dictionary<XName, String>> List(String folder)
        {
            String url = this.FolderUrl(folder);
            // Depth 1 answers for the folder itself and its direct children.
            var answer = XDocument.Load(new MemoryStream(this.Request("PROPFIND", url, "1", null, null)));
            return answer.Descendants(D + "response")
                .Where(r => !r.Descendants(D + "collection").Any())
                .ToDictionary(r => new Uri(new Uri(url), r.Element(D + "href").Value).AbsoluteUri,
                              r => r.Descendants(D + "prop").Elements().ToDictionary(p => p.Name, p => p.Value));
        }

        private String FolderUrl(String folder)
        {
            // An empty folder means Inbox. Each segment is escaped on its own so "/" stays a
            // separator: "Sent Items/Old" becomes ".../Sent%20Items/Old/", always with a trailing
            // slash.
            return this.Server.MailBoxURL.TrimEnd('/') + "/" + String.Join("/", (String.IsNullOrEmpty(folder) ? "Inbox" : folder).Split('/').Select(Uri.EscapeDataString)) + "/";
        }

        private byte[] Request(String method, String url, String depth, HttpContent content, String destination)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), new Uri(url)) { Content = content };
            // Translate: f goes on every request, not only GET.
            request.Headers.Add("Translate", "f");
            if (depth != null)
                request.Headers.Add("Depth", depth);
            if (destination != null)
                request.Headers.Add("Destination", destination);
            // A PROPFIND always asks for allprop, and this body replaces any content passed in.
            if (method == "PROPFIND")
                request.Content = new StringContent("<?xml version=\"1.0\"?><D:propfind xmlns:D=\"DAV:\"><D:allprop/></D:propfind>", Encoding.UTF8, "text/xml");
            return Connections.Send(this.Client, request);
        }

        /// <summary>"urn:schemas:contacts:sn" is sn in the urn:schemas:contacts: namespace.</summary>
        private static XName Name(String property)
        {
            // Splits after the last ':' or '/', so "urn:schemas:calendar:dtstart" becomes dtstart
            // in "urn:schemas:calendar:".
            int split = property.LastIndexOfAny(new[] { ':', '/' }) + 1;
            return XName.Get(property.Substring(split), property.Substring(0, split));
        }
    }
}
