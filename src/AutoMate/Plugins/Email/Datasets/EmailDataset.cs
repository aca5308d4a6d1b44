using System;

namespace AutoMate.Plugins.Email.Datasets
{
    /// <summary>
    /// An email; its public properties are the dataset's columns.
    /// </summary>
    public class EmailDataset
    {
        public String ID { get; set; }

        public String Subject { get; set; }

        public String From { get; set; }

        public String To { get; set; }

        public String Cc { get; set; }

        public String Body { get; set; }

        public String DateReceived { get; set; }

        public String Attachments { get; set; }
    }
}
