using System;

namespace AutoMate.Plugins.Email.Datasets
{
    /// <summary>
    /// An appointment; its public properties are the dataset's columns.
    /// </summary>
    public class AppointmentDataset
    {
        public String ID { get; set; }

        public String Subject { get; set; }

        public String Location { get; set; }

        public String Body { get; set; }

        public String StartTime { get; set; }

        public String EndTime { get; set; }
    }
}
