// Stand-in for an Exchange server: the in-memory store that both doors serve.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MimeKit;

namespace ExchangeServer
{
    /// <summary>
    /// One item as it was sent: its EWS item XML, its WebDAV properties and its MIME content, with
    /// the store's own ID, WebDAV file name and receive time.
    /// </summary>
    public class StoredItem
    {
        public String Id { get; } = "AAMk" + Guid.NewGuid().ToString("N");
        public String Name { get; set; }
        public DateTime Received { get; } = DateTime.UtcNow;
        public XElement Xml { get; set; }
        public Dictionary<String, String> Props { get; } = new Dictionary<String, String>();
        public byte[] Mime { get; set; }
    }

    /// <summary>
    /// The mailboxes of alice and bob, each with the well-known folders and one of the user's own
    /// (Projects, in the Inbox), keyed by the folder's path without spaces in lower case ("Sent
    /// Items" is sentitems).
    /// </summary>
    public static class MailStore
    {
        public static readonly String[] FolderNames = { "Inbox", "Sent Items", "Deleted Items", "Drafts", "Calendar", "Contacts", "Tasks", "Inbox/Projects" };

        /// <summary>An item's EWS element by the DAV:contentclass WebDAV gives it; any other is a Message.</summary>
        public static readonly Dictionary<String, String> Kinds = new Dictionary<String, String>
        {
            { "urn:content-classes:appointment", "CalendarItem" },
            { "urn:content-classes:person", "Contact" },
            { "urn:content-classes:task", "Task" }
        };

        private static readonly Dictionary<String, Dictionary<String, List<StoredItem>>> Mailboxes =
            new[] { "alice", "bob" }.ToDictionary(user => user,
                user => FolderNames.ToDictionary(Key, name => new List<StoredItem>()), StringComparer.OrdinalIgnoreCase);

        public static readonly object Lock = new object();

        /// <summary>Whether a value is an ISO date and time (xs:dateTime), as dates must be sent.</summary>
        public static bool IsDateTime(String value)
        {
            return DateTime.TryParseExact(value, "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
        }

        public static String Key(String folder)
        {
            return folder.Replace(" ", String.Empty).ToLowerInvariant();
        }

        /// <summary>The user of a mailbox address, or null when the store holds none.</summary>
        public static String User(String address)
        {
            String user = address.Split('@')[0];
            return Mailboxes.ContainsKey(user) ? user : null;
        }

        public static List<StoredItem> Folder(String user, String folder)
        {
            List<StoredItem> items = null;
            if (user != null && Mailboxes.ContainsKey(user))
                Mailboxes[user].TryGetValue(Key(folder), out items);
            return items;
        }

        /// <summary>The item and the folder that holds it, in any mailbox.</summary>
        public static List<StoredItem> Find(String id, out StoredItem item)
        {
            foreach (var folder in Mailboxes.Values.SelectMany(m => m.Values))
            {
                item = folder.FirstOrDefault(i => i.Id == id);
                if (item != null)
                    return folder;
            }
            item = null;
            return null;
        }

        /// <summary>
        /// Puts a sent message into the Inbox of each recipient that the store holds, and into the
        /// sender's Sent Items when asked.
        /// </summary>
        public static void Deliver(byte[] mime, String sender, bool saveCopy)
        {
            var message = MimeMessage.Load(new MemoryStream(mime));
            var users = message.To.Mailboxes.Concat(message.Cc.Mailboxes).Concat(message.Bcc.Mailboxes)
                .Select(m => User(m.Address)).Where(u => u != null).Distinct().ToList();
            if (saveCopy)
                Folder(sender, "sentitems").Add(NewMessage(mime));
            foreach (String user in users)
                Folder(user, "inbox").Add(NewMessage(mime));
        }

        private static StoredItem NewMessage(byte[] mime)
        {
            var item = new StoredItem { Mime = mime };
            item.Name = item.Id + ".eml";
            return item;
        }
    }
}
