using AutoMate.Plugins.Email.Binders.Email;

namespace AutoMate.Plugins.Email.Activities.Email
{
    /// <summary>
    /// Sends a message.
    /// </summary>
    public class SendMessageActivity : Activity<SendMessageBinder>
    {
    }
}
