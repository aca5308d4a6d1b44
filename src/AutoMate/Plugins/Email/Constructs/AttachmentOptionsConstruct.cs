using System;
using AutoMate.Plugins.Email.Actions;

namespace AutoMate.Plugins.Email.Constructs
{
    /// <summary>
    /// Whether and where attachments are saved, and, for appointments, the recurrence range.
    /// </summary>
    public class AttachmentOptionsConstruct
    {
        public bool SaveAttachment { get; set; }

        public String Destination { get; set; }

        public SaveMode Mode { get; set; }

        public ReOcurrenceConstruct ReOcurrenceConstruct { get; set; }
    }
}
