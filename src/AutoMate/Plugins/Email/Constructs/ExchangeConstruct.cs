using AutoMate.Plugins.Email.Core;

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
