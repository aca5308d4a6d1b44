using System;
using AutoMate.Plugins.Email.Actions;

namespace AutoMate.Plugins.Email.Binders.Email
{
    /// <summary>
    /// Settings of the Get Single Message step; MessageID holds the number or the ID, as MessageMode says.
    /// </summary>
    public class GetSingleMessageBinder : EmailServerBinder
    {
        public MessageMode MessageMode { get; set; }

        public String MessageID { get; set; }

        public bool RemoveMessage { get; set; }

        public bool SaveAttachments { get; set; }

        public String AttachDestination { get; set; }

        public SaveMode SaveMode { get; set; }

        public String RResultDataset { get; set; }
    }
}
