/*
 * Adds per-message choices to the filter settings: whether matched messages are removed, whether
 * and where attachments are saved under a SaveMode, and the result dataset name.
 */
using System;
using AutoMate.Plugins.Email.Actions;

namespace AutoMate.Plugins.Email.Binders.Email
{
    /// <summary>
    /// Settings of the Get All Messages step.
    /// </summary>
    public class GetAllMessagesBinder : FilterBinder
    {
        public bool RemoveMessage { get; set; }

        public bool SaveAttachments { get; set; }

        public String AttachDestination { get; set; }

        public SaveMode SaveMode { get; set; }

        public String RResultDataset { get; set; }
    }
}
