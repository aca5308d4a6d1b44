using System;
using System.Collections.Generic;
using AutoMate.Plugins.Email.Constructs;
using AutoMate.Plugins.Email.Core;
using MimeKit;
using MimeKit.Utils;

namespace AutoMate.Plugins.Email.Pop3
{
    /// <summary>
    /// Reads the mailbox over POP3; a message's ID is its UIDL. POP3 keeps no read state, so every
    /// message counts as unread, and its receive date is read from its newest Received header.
    /// </summary>
    public class Pop3Client : MailboxClient, IGetEmail
    {
        private readonly ServerConstruct server;
        private readonly MailKit.Net.Pop3.Pop3Client client = new MailKit.Net.Pop3.Pop3Client();
        private IList<String> uids = new List<String>();

        public Pop3Client(ServerConstruct server)
        {
            this.server = server;
        }

        public void Connect()
        {
            Connections.Open(this.client, this.server);
        }

        public void Disconnect()
        {
            if (this.client.IsConnected)
                this.client.Disconnect(true);
        }

        protected override IList<String> MessageIds()
        {
            this.uids = this.client.GetMessageUids();
            return this.uids;
        }

        protected override MimeMessage GetMime(String id)
        {
            return this.client.GetMessage(this.uids.IndexOf(id));
        }

        protected override DateTime Received(String id, MimeMessage message)
        {
            String received = message.Headers[HeaderId.Received] ?? String.Empty;
            DateTimeOffset date;
            return DateUtils.TryParse(received.Substring(received.LastIndexOf(';') + 1), out date) ? date.DateTime : message.Date.DateTime;
        }

        /// <summary>
        /// POP3 deletes at the end of a connection, so the connection is closed and opened again.
        /// </summary>
        protected override void Delete(IList<String> ids)
        {
            foreach (String id in ids)
                this.client.DeleteMessage(this.uids.IndexOf(id));
            this.client.Disconnect(true);
            this.Connect();
        }
    }
}
