// Stand-in for an Exchange server: the EWS door, answering the operations the plug-in sends.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace ExchangeServer
{
    /// <summary>
    /// Keeps each item's XML as it was sent and returns it; an update's element replaces the stored
    /// one of the same name (and Key).
    /// </summary>
    public static class EwsDoor
    {
        private static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
        private static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

        public static String Handle(String user, String request)
        {
            var envelope = XDocument.Parse(request);
            var operation = envelope.Descendants(Soap + "Body").First().Elements().First();
            var address = envelope.Descendants(T + "EmailAddress").FirstOrDefault() ?? envelope.Descendants(T + "PrimarySmtpAddress").FirstOrDefault();
            // The mailbox comes from the first EmailAddress or PrimarySmtpAddress anywhere in the
            // request, including a recipient's address, and the signed-in user's rights to it are
            // never checked. Exchange, by contrast, needs delegate or impersonation rights to open
            // another mailbox. An address the store does not hold gives a null mailbox.
            String mailbox = address != null ? MailStore.User(address.Value) : user;
            String name = operation.Name.LocalName;

            XElement content;
            try
            {
                content = Run(name, mailbox, operation);
            }
            catch (KeyNotFoundException e)
            {
                // Any failure produces a single error ResponseMessage for the whole request, with
                // the error code taken from the exception's Source. Exchange answers with one
                // ResponseMessage per item, so here the items before and after a missing one get
                // no results of their own.
                content = new XElement(M + name + "ResponseMessage", new XAttribute("ResponseClass", "Error"),
                    new XElement(M + "MessageText", e.Message), new XElement(M + "ResponseCode", e.Source));
            }

            return new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "m", M), new XAttribute(XNamespace.Xmlns + "t", T),
                new XElement(Soap + "Body", new XElement(M + name + "Response", new XElement(M + "ResponseMessages", content)))).ToString();
        }

        private static XElement Run(String name, String mailbox, XElement operation)
        {
            var items = new XElement(M + "Items");
            switch (name)
            {
                case "GetFolder":
                    String folderId = FolderOf(mailbox, operation.Element(M + "FolderIds"));
                    return Success(name, new XElement(M + "Folders", new XElement(T + "Folder", new XElement(T + "FolderId", new XAttribute("Id", folderId)))));
                case "FindFolder":
                    String displayName = (String)operation.Descendants(T + "Constant").First().Attribute("Value");
                    var found = MailStore.FolderNames.Where(f => f.Split('/').Last().Equals(displayName, StringComparison.OrdinalIgnoreCase));
                    return Success(name, new XElement(M + "RootFolder", new XElement(T + "Folders",
                        found.Select(f => new XElement(T + "Folder", new XElement(T + "FolderId", new XAttribute("Id", MailStore.Key(f))))))));
                case "FindItem":
                    var folder = MailStore.Folder(mailbox, FolderOf(mailbox, operation.Element(M + "ParentFolderIds")));
                    bool idOnly = operation.Descendants(T + "BaseShape").First().Value == "IdOnly";
                    return Success(name, new XElement(M + "RootFolder", new XElement(T + "Items", folder.Select(i => Found(i, idOnly)))));
                case "GetItem":
                    // The requested item shape and additional properties are ignored, and the item
                    // is returned as its XML was stored. IncludeMimeContent is the only shape
                    // setting read.
                    bool mime = operation.Descendants(T + "IncludeMimeContent").Any(e => e.Value == "true");
                    items.Add(Ids(operation).Select(id => Shown(Item(id), mime)));
                    break;
                case "CreateItem":
                    String disposition = (String)operation.Attribute("MessageDisposition") ?? "SaveOnly";
                    var saved = operation.Element(M + "SavedItemFolderId");
                    foreach (XElement sent in operation.Element(M + "Items").Elements())
                    {
                        var content = sent.Element(T + "MimeContent");
                        byte[] bytes = content == null ? null : Convert.FromBase64String(content.Value);
                        if (disposition != "SaveOnly")
                        {
                            MailStore.Deliver(bytes, mailbox, disposition == "SendAndSaveCopy");
                            continue;
                        }
                        content?.Remove();
                        CheckDates(sent);
                        var item = new StoredItem { Xml = sent, Mime = bytes };
                        String kind = MailStore.Kinds.FirstOrDefault(k => k.Value == sent.Name.LocalName).Key;
                        if (kind != null)
                            item.Props["DAV:contentclass"] = kind;
                        item.Name = item.Id + ".eml";
                        sent.AddFirst(new XElement(T + "ItemId", new XAttribute("Id", item.Id)));
                        MailStore.Folder(mailbox, saved == null ? "drafts" : FolderOf(mailbox, saved)).Add(item);
                        items.Add(IdOnly(item));
                    }
                    break;
                case "UpdateItem":
                    foreach (XElement change in operation.Descendants(T + "ItemChange"))
                    {
                        var item = Item((String)change.Element(T + "ItemId").Attribute("Id"));
                        CheckDates(change);
                        foreach (XElement set in change.Descendants(T + "SetItemField"))
                            Merge(item.Xml, set.Elements().Last());
                        items.Add(IdOnly(item));
                    }
                    break;
                case "DeleteItem":
                    // Every DeleteType removes the item outright here, including
                    // MoveToDeletedItems, which in Exchange puts the item in Deleted Items.
                    foreach (String id in Ids(operation))
                        MailStore.Find(id, out _).Remove(Item(id));
                    break;
                case "MoveItem":
                    var target = MailStore.Folder(mailbox, FolderOf(mailbox, operation.Element(M + "ToFolderId")));
                    foreach (String id in Ids(operation))
                    {
                        var item = Item(id);
                        MailStore.Find(id, out _).Remove(item);
                        target.Add(item);
                        items.Add(IdOnly(item));
                    }
                    break;
                default:
                    throw Error("ErrorInvalidOperation", "The stand-in does not answer " + name);
            }
            return Success(name, items);
        }

        private static XElement Success(String name, XElement content)
        {
            return new XElement(M + name + "ResponseMessage", new XAttribute("ResponseClass", "Success"),
                new XElement(M + "ResponseCode", "NoError"), content);
        }

        /// <summary>The folder a DistinguishedFolderId (a well-known one) or FolderId names.</summary>
        private static String FolderOf(String mailbox, XElement ids)
        {
            String folder = (String)ids.Elements().First().Attribute("Id");
            if (MailStore.Folder(mailbox, folder) == null)
                throw Error("ErrorFolderNotFound", "The folder " + folder + " was not found.");
            return folder;
        }

        private static IEnumerable<String> Ids(XElement operation)
        {
            return operation.Element(M + "ItemIds").Elements(T + "ItemId").Select(e => (String)e.Attribute("Id")).ToList();
        }

        private static StoredItem Item(String id)
        {
            StoredItem item;
            if (MailStore.Find(id, out item) == null)
                throw Error("ErrorItemNotFound", "The item " + id + " was not found.");
            return item;
        }

        /// <summary>
        /// The item as it was sent; a delivered message has only its ID, receive time and read
        /// state, and the MIME content is added when asked.
        /// </summary>
        private static XElement Shown(StoredItem item, bool mime)
        {
            var shown = item.Xml != null ? new XElement(item.Xml) : new XElement(T + Kind(item),
                new XElement(T + "ItemId", new XAttribute("Id", item.Id)),
                new XElement(T + "DateTimeReceived", item.Received.ToString("yyyy-MM-ddTHH:mm:ssZ")),
                new XElement(T + "IsRead", "false"));
            if (mime && item.Mime != null)
                shown.Element(T + "ItemId").AddAfterSelf(new XElement(T + "MimeContent", Convert.ToBase64String(item.Mime)));
            return shown;
        }

        /// <summary>
        /// An item as FindItem shows it: its ID alone, or all but its body (FindItem never returns
        /// a body).
        /// </summary>
        private static XElement Found(StoredItem item, bool idOnly)
        {
            var shown = idOnly ? IdOnly(item) : Shown(item, false);
            shown.Element(T + "Body")?.Remove();
            return shown;
        }

        /// <summary>The item's element: as created over EWS, else by its WebDAV content class.</summary>
        private static String Kind(StoredItem item)
        {
            return item.Xml != null ? item.Xml.Name.LocalName : MailStore.Kinds.GetValueOrDefault(item.Props.GetValueOrDefault("DAV:contentclass") ?? String.Empty, "Message");
        }

        /// <summary>Dates must be xs:dateTime values, as the EWS schema has them.</summary>
        private static void CheckDates(XElement item)
        {
            foreach (XElement date in item.Descendants().Where(e => new[] { "Start", "End", "StartDate", "DueDate" }.Contains(e.Name.LocalName)))
            {
                if (!MailStore.IsDateTime(date.Value))
                    throw Error("ErrorSchemaValidation", "The request failed schema validation: '" + date.Value + "' is not a valid dateTime.");
            }
        }

        private static XElement IdOnly(StoredItem item)
        {
            return new XElement(T + Kind(item), new XElement(T + "ItemId", new XAttribute("Id", item.Id)));
        }

        /// <summary>
        /// Puts each element of the update into the stored one: a leaf replaces the stored element
        /// of its name and Key, a parent is merged the same way.
        /// </summary>
        private static void Merge(XElement stored, XElement update)
        {
            foreach (XElement part in update.Elements())
            {
                var old = stored.Elements(part.Name).FirstOrDefault(e => (String)e.Attribute("Key") == (String)part.Attribute("Key"));
                if (old != null && part.HasElements)
                    Merge(old, part);
                else if (old != null)
                    old.ReplaceWith(part);
                else
                    stored.Add(part);
            }
        }

        private static KeyNotFoundException Error(String code, String text)
        {
            return new KeyNotFoundException(text) { Source = code };
        }
    }
}
