/*
 * Reads messages from one IMAP folder through MailKit, filling in the overrides that the
 * MailboxClient base declares. Connect must run first: it logs on and opens the folder read-write,
 * which Delete needs in order to flag and expunge. MessageIds asks the server for every message's
 * UID, flags and internal date and keeps them in summaries. Received and IsRead look IDs up in
 * that cache, so they only work for IDs returned by the latest MessageIds call and throw
 * KeyNotFoundException for any other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMate.Plugins.Email.Constructs;
using AutoMate.Plugins.Email.Core;
using MailKit;
using MimeKit;

namespace AutoMate.Plugins.Email.Imap
{
    /// <summary>
    /// Reads the current folder (INBOX unless set) over IMAP; a message's ID is its UID.
    /// </summary>
    public class ImapClient : MailboxClient, IGetEmail
    {
        private readonly ServerConstruct server;
        private readonly MailKit.Net.Imap.ImapClient client = new MailKit.Net.Imap.ImapClient();
        private IMailFolder folder;
        private Dictionary<String, IMessageSummary> summaries;

        public ImapClient(ServerConstruct server)
        {
            this.server = server;
        }

        public void Connect()
        {
            Connections.Open(this.client, this.server);
            // An empty or null CurrentFolder selects the Inbox; any other value is passed to
            // GetFolder as the folder's full name.
            this.folder = String.IsNullOrEmpty(this.server.CurrentFolder) ? this.client.Inbox : this.client.GetFolder(this.server.CurrentFolder);
            this.folder.Open(FolderAccess.ReadWrite);
        }

        public void Disconnect()
        {
            if (this.client.IsConnected)
                this.client.Disconnect(true);
        }

        protected override IList<String> MessageIds()
        {
            // A NOOP lets the server announce the messages that came after the folder was opened.
            this.client.NoOp();
            // Fetch(0, -1) covers the first message through the last. The keys are the UIDs as
            // strings, which is the form GetMime and Delete parse back.
            this.summaries = this.folder.Fetch(0, -1, MessageSummaryItems.UniqueId | MessageSummaryItems.Flags | MessageSummaryItems.InternalDate)
                .ToDictionary(s => s.UniqueId.ToString());
            return this.summaries.Keys.ToList();
        }

        protected override MimeMessage GetMime(String id)
        {
            return this.folder.GetMessage(UniqueId.Parse(id));
        }

        protected override DateTime Received(String id, MimeMessage message)
        {
            // When the server gave no internal date, the message's Date header is used instead,
            // converted to local time like the internal date.
            return this.summaries[id].InternalDate.GetValueOrDefault(message.Date).LocalDateTime;
        }

        protected override bool IsRead(String id)
        {
            // If no flags were returned, the default (no flags) makes the message count as unread.
            return this.summaries[id].Flags.GetValueOrDefault().HasFlag(MessageFlags.Seen);
        }

        protected override void Delete(IList<String> ids)
        {
            var uids = ids.Select(UniqueId.Parse).ToList();
            // The Deleted flag is set silently, and then only these UIDs are expunged. Other
            // messages already flagged as deleted stay in the folder.
            this.folder.AddFlags(uids, MessageFlags.Deleted, true);
            this.folder.Expunge(uids);
        }
    }
}
