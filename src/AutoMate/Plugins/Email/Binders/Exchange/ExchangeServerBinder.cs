using System;
using System.Collections.Generic;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Data;

namespace AutoMate.Plugins.Email.Binders.Exchange
{
    /// <summary>
    /// Settings of a step that works over its own connection or a session.
    /// </summary>
    public class ExchangeServerBinder : ExchangeConnectionBinder
    {
        public ConnectionType ConnectionType { get; set; }

        public String SessionName { get; set; }
    }
}
