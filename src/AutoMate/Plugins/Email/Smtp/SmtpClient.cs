/*
 * Sends MessageConstruct objects over SMTP with MailKit once Connect has opened the connection
 * with the server settings. SendEmail sets the receipt flag on the inner client before each send,
 * so a delivery-notification request applies only to that message. Send errors are rethrown in the
 * form Connections.Translate gives them.
 */
using System;
using AutoMate.Plugins.Email.Constructs;
using AutoMate.Plugins.Email.Core;
using MailKit;
using MailKit.Net.Smtp;
using MimeKit;

namespace AutoMate.Plugins.Email.Smtp
{
    /// <summary>
    /// Sends messages over SMTP.
    /// </summary>
    public class SmtpClient
    {
        private readonly ServerConstruct server;
        private readonly ReceiptClient client = new ReceiptClient();

        public SmtpClient(ServerConstruct server)
        {
            this.server = server;
        }

        public void Connect()
        {
            Connections.Open(this.client, this.server);
            // This runs after Open because MailKit fills Capabilities from the server's EHLO
            // reply. Clearing these two bits makes later sends use plain DATA and one command at a
            // time.
            if (this.server.DisableChunkingandPipelining)
                this.client.Capabilities &= ~(SmtpCapabilities.Chunking | SmtpCapabilities.Pipelining);
        }

        public void Disconnect()
        {
            if (this.client.IsConnected)
                this.client.Disconnect(true);
        }

        public void SendEmail(MessageConstruct message)
        {
            // The flag is set on every send, so a message that asks for no receipt clears the
            // request left by a previous message.
            this.client.DeliveryReceipt = message.IsDeliveryReceiptRequested;
            try
            {
                this.client.Send(MimeMapping.ToMime(message));
            }
            catch (Exception e)
            {
                throw Connections.Translate(e);
            }
        }

        /// <summary>
        /// Asks the server for a delivery notification of each recipient when a receipt is asked.
        /// </summary>
        private class ReceiptClient : MailKit.Net.Smtp.SmtpClient
        {
            public bool DeliveryReceipt { get; set; }

            protected override DeliveryStatusNotification? GetDeliveryStatusNotifications(MimeMessage message, MailboxAddress mailbox)
            {
                // Null leaves the recipient's RCPT command without a NOTIFY parameter. Success
                // with Failure asks the server to report both delivery and failure.
                return this.DeliveryReceipt ? DeliveryStatusNotification.Success | DeliveryStatusNotification.Failure : (DeliveryStatusNotification?)null;
            }
        }
    }
}
