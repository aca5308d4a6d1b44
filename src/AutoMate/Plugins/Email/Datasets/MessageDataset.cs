using System;

namespace AutoMate.Plugins.Email.Datasets
{
    /// <summary>
    /// One message as a table row. MessageID is its unique ID on its server; Address is the
    /// From header as written; the other addresses are bare and comma-separated; Attachments lists
    /// file names (full paths where saved), ';'-separated; File is the archived .eml path.
    /// </summary>
    public class MessageDataset
    {
        public String Headers { get; set; }

        public String MessageID { get; set; }

        public String ReplyAddress { get; set; }

        public String FromAddress { get; set; }

        public String ToAddress { get; set; }

        public String CcAddress { get; set; }

        public String Subject { get; set; }

        public String Body { get; set; }

        public String BodyHtml { get; set; }

        public String Attachments { get; set; }

        public DateTime DateReceived { get; set; }

        public String Address { get; set; }

        public String File { get; set; }
    }
}
