using System;

namespace AutoMate.Plugins.Email.Constructs
{
    /// <summary>
    /// Asks for the appointments overlapping StartDate..EndDate.
    /// </summary>
    public class ReOcurrenceConstruct
    {
        public bool ReOcurrence { get; set; }

        public String StartDate { get; set; }

        public String EndDate { get; set; }
    }
}
