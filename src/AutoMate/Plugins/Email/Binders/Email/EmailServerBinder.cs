using System;
using AutoMate.Plugins.Email.Actions;

namespace AutoMate.Plugins.Email.Binders.Email
{
    /// <summary>
    /// Settings of a step that reads or deletes messages, over its own connection or a session.
    /// </summary>
    public class EmailServerBinder : EmailConnectionBinder
    {
        public ConnectionType ConnectionType { get; set; }

        public String SessionName { get; set; }

        public GetEmailProtocol ProtocolType { get; set; }
    }
}
