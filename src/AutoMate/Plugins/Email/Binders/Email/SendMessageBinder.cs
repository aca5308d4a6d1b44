using System;
using AutoMate.Plugins.Email.Actions;

namespace AutoMate.Plugins.Email.Binders.Email
{
    /// <summary>
    /// Settings of the Send Message step. Attach is a ';'-separated list of paths or patterns; CustomHeaders holds 'Name: value' lines, one per line or ';'-separated.
    /// </summary>
    public class SendMessageBinder : EmailConnectionBinder
    {
        public ConnectionType ConnectionType { get; set; }

        public String SessionName { get; set; }

        public SendEmailProtocol ProtocolType { get; set; }

        public String RFrom { get; set; }

        public String RTo { get; set; }

        public String Cc { get; set; }

        public String Bcc { get; set; }

        public String ReplyTo { get; set; }

        public String Subject { get; set; }

        public String Body { get; set; }

        public bool UseBodyFile { get; set; }

        public String BodyFile { get; set; }

        public bool IsHTML { get; set; }

        public String XMailer { get; set; }

        public Priority Priority { get; set; }

        public Sensitivity Sensitivity { get; set; }

        public bool ReadReceipt { get; set; }

        public bool RequestDelivery { get; set; }

        public String CustomHeaders { get; set; }

        public String Attach { get; set; }
    }
}
