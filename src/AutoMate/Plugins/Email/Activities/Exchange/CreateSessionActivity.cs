using AutoMate.Plugins.Email.Binders.Exchange;

namespace AutoMate.Plugins.Email.Activities.Exchange
{
    /// <summary>
    /// Opens an Exchange session.
    /// </summary>
    public class CreateSessionActivity : Activity<CreateSessionBinder>
    {
    }
}
