using System;

namespace AutoMate.Plugins.Email.Data
{
    /// <summary>
    /// One property of an Exchange object: its name, its value, and how a search compares it
    /// (an Operator name; blank means Equals).
    /// </summary>
    public class Property
    {
        public String Name { get; set; }

        public String Value { get; set; }

        public String Operator { get; set; }
    }
}
