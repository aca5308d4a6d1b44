using System;

namespace AutoMate.Plugins.Email.Constructs
{
    /// <summary>
    /// A message to send. Addresses are comma- or ';'-separated; Body is the body file's path
    /// when IsBodyFile; AttachmentPath is the ';'-separated list of paths or patterns; Importance and
    /// Sensitivity are lowercased names.
    /// </summary>
    public class MessageConstruct
    {
        public String From { get; set; }

        public String To { get; set; }

        public String CC { get; set; }

        public String BCC { get; set; }

        public String ReplyTo { get; set; }

        public String Subject { get; set; }

        public String Body { get; set; }

        public bool IsBodyFile { get; set; }

        public bool IsHTML { get; set; }

        public String XMailer { get; set; }

        public String Importance { get; set; }

        public String Sensitivity { get; set; }

        public bool IsReadReceiptRequested { get; set; }

        public bool IsDeliveryReceiptRequested { get; set; }

        public String CustomHeaders { get; set; }

        public String AttachmentPath { get; set; }
    }
}
