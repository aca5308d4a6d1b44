using System;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Core;
using AutoMate.Plugins.Email.Smtp;

namespace AutoMate.Plugins.Email.Constructs
{
    /// <summary>
    /// The client of one Exchange connection or session.
    /// </summary>
    public class ExchangeConstruct
    {
        public IExchange ExchangeServer { get; set; }

        public bool IsConnected { get; set; }
    }
}
