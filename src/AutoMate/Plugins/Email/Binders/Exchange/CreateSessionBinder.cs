namespace AutoMate.Plugins.Email.Binders.Exchange
{
    /// <summary>
    /// Settings of the Exchange Create Session step.
    /// </summary>
    public class CreateSessionBinder : ExchangeConnectionBinder
    {
    }
}
