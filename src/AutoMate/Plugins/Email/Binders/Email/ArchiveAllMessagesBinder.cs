using System;
using AutoMate.Plugins.Email.Actions;

namespace AutoMate.Plugins.Email.Binders.Email
{
    /// <summary>
    /// Settings of the Archive All Messages step.
    /// </summary>
    public class ArchiveAllMessagesBinder : FilterBinder
    {
        public bool RemoveMessage { get; set; }

        public String Destination { get; set; }

        public SaveMode SaveMode { get; set; }

        public String RResultDataset { get; set; }
    }
}
