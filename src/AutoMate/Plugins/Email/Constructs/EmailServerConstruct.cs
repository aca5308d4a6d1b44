using System;
using AutoMate.Plugins.Email.Core;
using AutoMate.Plugins.Email.Smtp;

namespace AutoMate.Plugins.Email.Constructs
{
    /// <summary>
    /// The clients of one email connection or session; only those of its protocol are set.
    /// </summary>
    public class EmailServerConstruct
    {
        public String From { get; set; }

        public SmtpClient SmtpServer { get; set; }

        public IGetEmail ImapPop3Server { get; set; }

        public IExchange ExchangeServer { get; set; }

        public bool IsConnected { get; set; }
    }
}
