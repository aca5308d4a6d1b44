/*
 * Adds attachment saving, a recurrence flag with start and end dates and the result dataset name
 * to the matching-object settings. The dates are kept as the text given, not parsed values.
 */
using System;
using AutoMate.Plugins.Email.Actions;

namespace AutoMate.Plugins.Email.Binders.Exchange
{
    /// <summary>
    /// Settings of the Get Objects step.
    /// </summary>
    public class GetObjectsBinder : ObjectsBinder
    {
        public bool SaveAttachments { get; set; }

        public String AttachDestination { get; set; }

        public SaveMode SaveMode { get; set; }

        public bool Reoccurrences { get; set; }

        public String StartDate { get; set; }

        public String EndDate { get; set; }

        public String ResultDataset { get; set; }
    }
}
