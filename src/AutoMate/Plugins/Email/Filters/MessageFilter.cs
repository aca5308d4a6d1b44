using System;
using AutoMate.Plugins.Email.Datasets;

namespace AutoMate.Plugins.Email.Filters
{
    /// <summary>
    /// Which messages a step works on. From, To, Subject, Body and CC are contained-text tests
    /// ignoring case; HasAttachment and HasBeenRead are "true", "false" or empty; the dates compare
    /// the receive date. Nothing is tested unless UseFilter is set.
    /// </summary>
    public class MessageFilter
    {
        public bool UseFilter { get; set; }
        public String From { get; set; }
        public String To { get; set; }
        public String Subject { get; set; }
        public String Body { get; set; }
        public String CC { get; set; }
        public String HasAttachment { get; set; }
        public String HasBeenRead { get; set; }
        public bool UseNewerThanDate { get; set; }
        public DateTime NewerThanDate { get; set; }
        public bool UseOlderThanDate { get; set; }
        public DateTime OlderThanDate { get; set; }

        /// <summary>
        /// Tells whether the message passes; isRead is its read state on the server.
        /// </summary>
        public bool IsMatch(MessageDataset message, bool isRead)
        {
            if (!this.UseFilter)
                return true;

            return Contains(message.Address + " " + message.FromAddress, this.From) &&
                   Contains(message.ToAddress, this.To) &&
                   Contains(message.Subject, this.Subject) &&
                   Contains(message.Body + " " + message.BodyHtml, this.Body) &&
                   Contains(message.CcAddress, this.CC) &&
                   Is(!String.IsNullOrEmpty(message.Attachments), this.HasAttachment) &&
                   Is(isRead, this.HasBeenRead) &&
                   (!this.UseNewerThanDate || message.DateReceived > this.NewerThanDate) &&
                   (!this.UseOlderThanDate || message.DateReceived < this.OlderThanDate);
        }

        private static bool Contains(String text, String part)
        {
            return String.IsNullOrEmpty(part) || (text ?? String.Empty).IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool Is(bool value, String wanted)
        {
            return String.IsNullOrEmpty(wanted) || value == (wanted == "true");
        }
    }
}
