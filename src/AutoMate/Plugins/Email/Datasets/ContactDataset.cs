using System;

namespace AutoMate.Plugins.Email.Datasets
{
    /// <summary>
    /// A contact; its public properties are the dataset's columns.
    /// </summary>
    public class ContactDataset
    {
        public String ID { get; set; }

        public String First { get; set; }

        public String Last { get; set; }

        public String Company { get; set; }

        public String Email { get; set; }

        public String BusinessPhone { get; set; }

        public String ZIPOrPostalCode { get; set; }

        public String CountryOrRegion { get; set; }
    }
}
