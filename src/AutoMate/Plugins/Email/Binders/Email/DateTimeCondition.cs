using System;

namespace AutoMate.Plugins.Email.Binders.Email
{
    /// <summary>
    /// A date a filter compares with, as the text the user typed.
    /// </summary>
    public class DateTimeCondition
    {
        public String DateTimeExpression { get; set; }
    }
}
