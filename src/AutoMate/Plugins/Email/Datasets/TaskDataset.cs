using System;

namespace AutoMate.Plugins.Email.Datasets
{
    /// <summary>
    /// A task; its public properties are the dataset's columns.
    /// </summary>
    public class TaskDataset
    {
        public String ID { get; set; }

        public String Subject { get; set; }

        public String Body { get; set; }

        public String StartDate { get; set; }

        public String DueDate { get; set; }
    }
}
