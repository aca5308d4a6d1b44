using System;

namespace AutoMate.Plugins.Email.Binders.Exchange
{
    /// <summary>
    /// Settings of the Move Single Object step.
    /// </summary>
    public class MoveSingleObjectBinder : ExchangeServerBinder
    {
        public String ObjectID { get; set; }

        public String Folder { get; set; }
    }
}
