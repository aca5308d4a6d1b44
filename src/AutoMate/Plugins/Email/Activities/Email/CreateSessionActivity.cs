using AutoMate.Plugins.Email.Binders.Email;

namespace AutoMate.Plugins.Email.Activities.Email
{
    /// <summary>
    /// Opens an email session.
    /// </summary>
    public class CreateSessionActivity : Activity<CreateSessionBinder>
    {
    }
}
