using System;
using AutoMate.Plugins.Email.Actions;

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
