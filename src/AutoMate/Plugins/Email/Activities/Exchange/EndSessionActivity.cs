namespace AutoMate.Plugins.Email.Activities.Exchange
{
    /// <summary>
    /// Ends an Exchange session.
    /// </summary>
    public class EndSessionActivity : Activity
    {
    }
}
