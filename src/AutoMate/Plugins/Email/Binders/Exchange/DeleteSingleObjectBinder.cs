using System;

namespace AutoMate.Plugins.Email.Binders.Exchange
{
    /// <summary>
    /// Settings of the Delete Single Object step.
    /// </summary>
    public class DeleteSingleObjectBinder : ExchangeServerBinder
    {
        public String ObjectID { get; set; }
    }
}
