/*
 * Works an Exchange mailbox through EWS SOAP operations, which Call posts to the URL that Connect
 * sets. The message overrides (MessageIds, GetMime, Received, IsRead, Delete) serve the mail
 * steps, and ListObjects, CreateObject, UpdateObject and MoveObject serve the object steps. The
 * object overrides map dataset columns to item XML through the Fields and Kinds tables and Walk.
 * Folder turns a folder name into a well-known folder ID or a FindFolder search. MessageIds caches
 * the listed items, and Received and IsRead read that cache, so they see what the last listing
 * returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Constructs;
using AutoMate.Plugins.Email.Core;
using MimeKit;

namespace AutoMate.Plugins.Email.Exchange
{
    /// <summary>
    /// Exchange Web Services over SOAP: the EWS URL is given or found by auto discovery; emails are
    /// read through their MIME content in the current folder (the Inbox unless set).
    /// </summary>
    public class ExchangeClient : ExchangeMailbox
    {
        /// <summary>
        /// Element names are built from these three namespaces: EWS messages (M), EWS types (T) and
        /// the SOAP envelope.
        /// </summary>
        private static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
        private static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

        /// <summary>
        /// Each kind's columns: the path of its element in the item (an Entry's key in brackets)
        /// and the field URI that updates it, in the order of the EWS schema.
        /// </summary>
        private static readonly Dictionary<ExchangeObjectType, String[][]> Fields = new Dictionary<ExchangeObjectType, String[][]>
        {
            { ExchangeObjectType.Appointment, new[] {
                new[] { "Subject", "Subject", "item:Subject" }, new[] { "Body", "Body", "item:Body" },
                new[] { "StartTime", "Start", "calendar:Start" }, new[] { "EndTime", "End", "calendar:End" },
                new[] { "Location", "Location", "calendar:Location" } } },
            { ExchangeObjectType.Contact, new[] {
                new[] { "First", "GivenName", "contacts:GivenName" }, new[] { "Company", "CompanyName", "contacts:CompanyName" },
                new[] { "Email", "EmailAddresses/Entry[EmailAddress1]", "contacts:EmailAddress" },
                new[] { "CountryOrRegion", "PhysicalAddresses/Entry[Business]/CountryOrRegion", "contacts:PhysicalAddress:CountryOrRegion" },
                new[] { "ZIPOrPostalCode", "PhysicalAddresses/Entry[Business]/PostalCode", "contacts:PhysicalAddress:PostalCode" },
                new[] { "BusinessPhone", "PhoneNumbers/Entry[BusinessPhone]", "contacts:PhoneNumber" },
                new[] { "Last", "Surname", "contacts:Surname" } } },
            { ExchangeObjectType.Task, new[] {
                new[] { "Subject", "Subject", "item:Subject" }, new[] { "Body", "Body", "item:Body" },
                new[] { "DueDate", "DueDate", "task:DueDate" }, new[] { "StartDate", "StartDate", "task:StartDate" } } }
        };

        /// <summary>
        /// For each kind, this gives the item's element name and the well-known folder where its
        /// objects are listed and created.
        /// </summary>
        private static readonly Dictionary<ExchangeObjectType, String[]> Kinds = new Dictionary<ExchangeObjectType, String[]>
        {
            { ExchangeObjectType.Appointment, new[] { "CalendarItem", "calendar" } },
            { ExchangeObjectType.Contact, new[] { "Contact", "contacts" } },
            { ExchangeObjectType.Task, new[] { "Task", "tasks" } }
        };

        /// <summary>
        /// These are compared with names stripped of spaces and lowercased, so "Sent Items" matches
        /// sentitems.
        /// </summary>
        private static readonly String[] WellKnownFolders = { "calendar", "contacts", "deleteditems", "drafts", "inbox", "msgfolderroot", "sentitems", "tasks" };

        /// <summary>
        /// Connect sets this and Client. Call posts to it, so Connect must run before any other
        /// call.
        /// </summary>
        private String url;
        /// <summary>
        /// Each MessageIds call refills this with the listed items by ID; Received and IsRead look
        /// IDs up here and fall back when one is absent.
        /// </summary>
        private Dictionary<String, XElement> messages = new Dictionary<String, XElement>();

        public ExchangeClient(ExchangeServerConstruct server) : base(server)
        {
        }

        /// <summary>
        /// Finds the EWS URL when asked, then reads the current folder to check the logon.
        /// </summary>
        public override void Connect()
        {
            this.Client = Connections.CreateHttpClient(this.Server);
            // With auto discovery the URL comes from Discover; otherwise ExternalEWSUrl is used as
            // given.
            this.url = this.Server.UseAutoDiscovery ? this.Discover() : this.Server.ExternalEWSUrl;
            // A GetFolder of the current folder checks the URL, the logon and the folder at once;
            // a failure here ends Connect.
            this.Call(new XElement(M + "GetFolder",
                new XElement(M + "FolderShape", new XElement(T + "BaseShape", "IdOnly")),
                new XElement(M + "FolderIds", this.Folder(this.Server.CurrentFolder))));
        }

        /// <summary>
        /// Posts the auto discovery request for the address's domain over HTTPS, then HTTP, and
        /// takes the first EWS URL answered.
        /// </summary>
        private String Discover()
        {
            // The domain is what follows the '@'; with no '@', IndexOf gives -1 and the whole
            // address is used.
            String domain = this.Server.EmailAddress.Substring(this.Server.EmailAddress.IndexOf('@') + 1);
            XNamespace request = "http://schemas.microsoft.com/exchange/autodiscover/outlook/requestschema/2006";
            var body = new XElement(request + "Autodiscover", new XElement(request + "Request",
                new XElement(request + "EMailAddress", this.Server.EmailAddress),
                new XElement(request + "AcceptableResponseSchema", "http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a")));

            Exception failure = null;
            // HTTPS is tried before HTTP. An answer without an EwsUrl moves on to the next scheme,
            // and each failure is kept so the last one can be rethrown.
            foreach (String scheme in new[] { "https", "http" })
            {
                try
                {
                    var post = new HttpRequestMessage(HttpMethod.Post, String.Format("{0}://{1}/autodiscover/autodiscover.xml", scheme, domain));
                    post.Content = new StringContent(body.ToString(), Encoding.UTF8, "text/xml");
                    var answer = XDocument.Load(new MemoryStream(Connections.Send(this.Client, post)));
                    // The element is matched by local name, so EwsUrl is found in whatever
                    // namespace the answer uses.
                    var ewsUrl = answer.Descendants().FirstOrDefault(e => e.Name.LocalName == "EwsUrl");
                    if (ewsUrl != null)
                        return ewsUrl.Value;
                }
                catch (Exception e)
                {
                    failure = e;
                }
            }
            // With no failure but no EwsUrl either, the steps get the same 404 error as for a
            // missing item.
            throw failure ?? new WebException("The remote server returned an error: (404) Not Found.");
        }

        public override void SendEmail(MessageConstruct message)
        {
            var mime = new MemoryStream();
            // The message is written as MIME and sent base64 in MimeContent; SendAndSaveCopy keeps
            // a copy in sentitems.
            MimeMapping.ToMime(message).WriteTo(mime);
            this.Call(new XElement(M + "CreateItem", new XAttribute("MessageDisposition", "SendAndSaveCopy"),
                new XElement(M + "SavedItemFolderId", this.Folder("sentitems")),
                new XElement(M + "Items", new XElement(T + "Message",
                    new XElement(T + "MimeContent", new XAttribute("CharacterSet", "UTF-8"), Convert.ToBase64String(mime.ToArray()))))));
        }

        protected override IList<String> MessageIds()
        {
            // CalendarItem, Contact and Task elements are dropped, leaving the messages, which are
            // kept by ItemId for Received and IsRead.
            this.messages = this.FindItems(this.Server.CurrentFolder, "AllProperties")
                .Where(i => !Kinds.Values.Any(k => k[0] == i.Name.LocalName)).ToDictionary(i => i.Element(T + "ItemId").Attribute("Id").Value);
            return this.messages.Keys.ToList();
        }

        protected override MimeMessage GetMime(String id)
        {
            var answer = this.Call(new XElement(M + "GetItem",
                new XElement(M + "ItemShape", new XElement(T + "BaseShape", "IdOnly"), new XElement(T + "IncludeMimeContent", "true")),
                new XElement(M + "ItemIds", new XElement(T + "ItemId", new XAttribute("Id", id)))));
            // IncludeMimeContent brings the whole message as base64, which MimeKit then parses.
            String mime = answer.Descendants(T + "MimeContent").First().Value;
            return MimeMessage.Load(new MemoryStream(Convert.FromBase64String(mime)));
        }

        protected override DateTime Received(String id, MimeMessage message)
        {
            var received = this.messages.ContainsKey(id) ? this.messages[id].Element(T + "DateTimeReceived") : null;
            // This uses DateTimeReceived from the listing when the ID is there, and otherwise the
            // message's Date header.
            return received != null ? DateTime.Parse(received.Value) : message.Date.DateTime;
        }

        protected override bool IsRead(String id)
        {
            // A message counts as unread when its ID was not listed or its IsRead is anything but
            // "true".
            return this.messages.ContainsKey(id) && (String)this.messages[id].Element(T + "IsRead") == "true";
        }

        protected override void Delete(IList<String> ids)
        {
            // All IDs go in one call. HardDelete removes items without moving them to
            // deleteditems, and no meeting cancellations are sent.
            this.Call(new XElement(M + "DeleteItem", new XAttribute("DeleteType", "HardDelete"),
                new XAttribute("SendMeetingCancellations", "SendToNone"), new XAttribute("AffectedTaskOccurrences", "AllOccurrences"),
                new XElement(M + "ItemIds", ids.Select(id => new XElement(T + "ItemId", new XAttribute("Id", id))))));
        }

        /// <summary>
        /// Finds the IDs in the kind's folder, then reads the items with one GetItem (FindItem
        /// leaves out the body).
        /// </summary>
        protected override List<Dictionary<String, String>> ListObjects(ExchangeObjectType type)
        {
            var objects = new List<Dictionary<String, String>>();
            // An IdOnly FindItem lists the kind's folder. The ItemId elements are reused, and LINQ
            // to XML copies them into the GetItem request because they already have a parent.
            var ids = this.FindItems(Kinds[type][1], "IdOnly").Select(i => i.Element(T + "ItemId")).ToList();
            // An empty folder returns at once rather than sending a GetItem with no IDs.
            if (ids.Count == 0)
                return objects;
            var answer = this.Call(new XElement(M + "GetItem",
                new XElement(M + "ItemShape", new XElement(T + "BaseShape", "AllProperties")), new XElement(M + "ItemIds", ids)));
            foreach (XElement item in answer.Descendants(M + "Items").Elements())
            {
                // The keys ignore case, so columns match the dataset properties however they are
                // spelled.
                var values = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
                values["ID"] = item.Element(T + "ItemId").Attribute("Id").Value;
                foreach (String[] field in Fields[type])
                    values[field[0]] = (String)Walk(item, field[1], false) ?? String.Empty;
                objects.Add(values);
            }
            return objects;
        }

        protected override String CreateObject(ExchangeObjectType type, Dictionary<String, String> values)
        {
            var item = new XElement(T + Kinds[type][0]);
            // Only the given columns are set, in Fields order, so the elements follow the schema
            // order that EWS validates against.
            foreach (String[] field in Fields[type].Where(f => values.ContainsKey(f[0])))
                SetValue(Walk(item, field[1], true), values[field[0]]);

            var answer = this.Call(new XElement(M + "CreateItem", new XAttribute("SendMeetingInvitations", "SendToNone"),
                new XElement(M + "SavedItemFolderId", this.Folder(Kinds[type][1])),
                new XElement(M + "Items", item)));
            // The first ItemId in the answer is the new item's and is returned as its ID.
            return answer.Descendants(T + "ItemId").First().Attribute("Id").Value;
        }

        protected override void UpdateObject(String id, ExchangeObjectType type, Dictionary<String, String> values)
        {
            var changes = new XElement(T + "Updates");
            foreach (String[] field in Fields[type].Where(f => values.ContainsKey(f[0])))
            {
                // Each field gets its own SetItemField, holding a fresh item with only that
                // element.
                var item = new XElement(T + Kinds[type][0]);
                SetValue(Walk(item, field[1], true), values[field[0]]);
                // An indexed field names its key. In
                // "PhysicalAddresses/Entry[Business]/PostalCode", '[' is at 23 and ']' at 32, so
                // FieldIndex is the 8 characters "Business".
                int key = field[1].IndexOf('[');
                var uri = key < 0 ? new XElement(T + "FieldURI", new XAttribute("FieldURI", field[2])) :
                    new XElement(T + "IndexedFieldURI", new XAttribute("FieldURI", field[2]),
                        new XAttribute("FieldIndex", field[1].Substring(key + 1, field[1].IndexOf(']') - key - 1)));
                changes.Add(new XElement(T + "SetItemField", uri, item));
            }

            // AlwaysOverwrite applies the changes whatever the item's change key is.
            this.Call(new XElement(M + "UpdateItem", new XAttribute("ConflictResolution", "AlwaysOverwrite"),
                new XAttribute("SendMeetingInvitationsOrCancellations", "SendToNone"),
                new XElement(M + "ItemChanges", new XElement(T + "ItemChange", new XElement(T + "ItemId", new XAttribute("Id", id)), changes))));
        }

        protected override String MoveObject(String id, String folder)
        {
            var answer = this.Call(new XElement(M + "MoveItem",
                new XElement(M + "ToFolderId", this.Folder(folder)),
                new XElement(M + "ItemIds", new XElement(T + "ItemId", new XAttribute("Id", id)))));
            // The ItemId in the answer names the moved item and is returned for the steps to use.
            return answer.Descendants(T + "ItemId").First().Attribute("Id").Value;
        }

        private IEnumerable<XElement> FindItems(String folder, String shape)
        {
            // Shallow lists only the items directly in the folder, not those in its subfolders.
            var answer = this.Call(new XElement(M + "FindItem", new XAttribute("Traversal", "Shallow"),
                new XElement(M + "ItemShape", new XElement(T + "BaseShape", shape)),
                new XElement(M + "ParentFolderIds", this.Folder(folder))));
            return answer.Descendants(T + "Items").Elements();
        }

        /// <summary>
        /// A well-known folder by its name ("Deleted Items" is deleteditems), in the mailbox of the
        /// address unless another is impersonated; any other folder is found by its display name.
        /// </summary>
        private XElement Folder(String name)
        {
            // Blank means inbox; "Deleted Items" becomes deleteditems.
            String id = String.IsNullOrEmpty(name) ? "inbox" : name.Replace(" ", String.Empty).ToLowerInvariant();
            if (!WellKnownFolders.Contains(id))
                return this.FindFolder(name);
            var folder = new XElement(T + "DistinguishedFolderId", new XAttribute("Id", id));
            // The mailbox address is added only when not impersonating; with impersonation, the
            // SOAP header picks the mailbox.
            if (String.IsNullOrEmpty(this.Server.Impersonate) && !String.IsNullOrEmpty(this.Server.EmailAddress))
                folder.Add(new XElement(T + "Mailbox", new XElement(T + "EmailAddress", this.Server.EmailAddress)));
            return folder;
        }

        /// <summary>The ID of the folder under the mailbox's root that has that display name.</summary>
        private XElement FindFolder(String name)
        {
            // The Deep traversal searches every folder below msgfolderroot for an exact
            // display-name match, and the first match is used; msgfolderroot is well-known, so
            // this never recurses.
            var answer = this.Call(new XElement(M + "FindFolder", new XAttribute("Traversal", "Deep"),
                new XElement(M + "FolderShape", new XElement(T + "BaseShape", "IdOnly")),
                new XElement(M + "Restriction", new XElement(T + "IsEqualTo",
                    new XElement(T + "FieldURI", new XAttribute("FieldURI", "folder:DisplayName")),
                    new XElement(T + "FieldURIOrConstant", new XElement(T + "Constant", new XAttribute("Value", name))))),
                new XElement(M + "ParentFolderIds", this.Folder("msgfolderroot"))));
            return answer.Descendants(T + "FolderId").FirstOrDefault() ?? throw new InvalidOperationException("The folder " + name + " was not found.");
        }

        /// <summary>
        /// Posts one operation and returns its answer; an answer with an error fails with its
        /// text, a missing item as the HTTP not-found error the steps map.
        /// </summary>
        private XElement Call(XElement operation)
        {
            var header = new XElement(Soap + "Header");
            // The version and impersonation headers are sent only when set.
            if (!String.IsNullOrEmpty(this.Server.Version))
                header.Add(new XElement(T + "RequestServerVersion", new XAttribute("Version", this.Server.Version)));
            if (!String.IsNullOrEmpty(this.Server.Impersonate))
                header.Add(new XElement(T + "ExchangeImpersonation", new XElement(T + "ConnectingSID", new XElement(T + "PrimarySmtpAddress", this.Server.Impersonate))));
            // The m and t prefixes are declared once on the envelope.
            var envelope = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "m", M), new XAttribute(XNamespace.Xmlns + "t", T),
                header, new XElement(Soap + "Body", operation));

            var post = new HttpRequestMessage(HttpMethod.Post, this.url);
            post.Content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml");
            // The first element in the SOAP body is the operation's response.
            var answer = XDocument.Load(new MemoryStream(Connections.Send(this.Client, post))).Descendants(Soap + "Body").First().Elements().First();

            // Any descendant marked Error fails the whole call, even when other items in the same
            // request succeeded.
            var error = answer.Descendants().FirstOrDefault(e => (String)e.Attribute("ResponseClass") == "Error");
            if (error != null)
            {
                // ErrorItemNotFound becomes the same 404 WebException that Send raises, so the
                // steps treat both alike.
                if ((String)error.Element(M + "ResponseCode") == "ErrorItemNotFound")
                    throw new WebException("The remote server returned an error: (404) Not Found.");
                throw new InvalidOperationException((String)error.Element(M + "MessageText"));
            }
            return answer;
        }

        /// <summary>
        /// Follows a path such as "PhysicalAddresses/Entry[Business]/PostalCode" in an item; with
        /// create, missing elements are added on the way.
        /// </summary>
        private static XElement Walk(XElement item, String path, bool create)
        {
            // Each step is an element name, optionally with a key. "Entry[Business]" gives the
            // name Entry and the key taken from index 6 with length 15-5-2=8, "Business".
            foreach (String step in path.Split('/'))
            {
                int key = step.IndexOf('[');
                String name = key < 0 ? step : step.Substring(0, key);
                String keyValue = key < 0 ? null : step.Substring(key + 1, step.Length - key - 2);
                // Without a key, the first element of that name is taken; with one, the first
                // whose Key attribute equals the key.
                var next = item.Elements(T + name).FirstOrDefault(e => keyValue == null || (String)e.Attribute("Key") == keyValue);
                if (next == null && !create)
                    return null;
                if (next == null)
                {
                    // A created element carries the key as its Key attribute, so later walks find
                    // it.
                    next = new XElement(T + name, keyValue == null ? null : new XAttribute("Key", keyValue));
                    item.Add(next);
                }
                item = next;
            }
            return item;
        }

        private static void SetValue(XElement element, String value)
        {
            // A null value empties the element, and a Body is marked BodyType Text.
            element.Value = value ?? String.Empty;
            if (element.Name == T + "Body")
                element.SetAttributeValue("BodyType", "Text");
        }
    }
}
