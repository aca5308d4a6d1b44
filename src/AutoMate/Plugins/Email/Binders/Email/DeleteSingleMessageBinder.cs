using System;
using AutoMate.Plugins.Email.Actions;

namespace AutoMate.Plugins.Email.Binders.Email
{
    /// <summary>
    /// Settings of the Delete Single Message step; MessageID holds the number or the ID, as MessageMode says.
    /// </summary>
    public class DeleteSingleMessageBinder : EmailServerBinder
    {
        public MessageMode MessageMode { get; set; }

        public String MessageID { get; set; }
    }
}
