using System;
using System.Collections.Generic;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Data;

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
