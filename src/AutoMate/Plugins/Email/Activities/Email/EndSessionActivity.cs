namespace AutoMate.Plugins.Email.Activities.Email
{
    /// <summary>
    /// Ends an email session.
    /// </summary>
    public class EndSessionActivity : Activity
    {
    }
}
