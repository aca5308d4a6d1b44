using AutoMate.Plugins.Email.Binders.Email;

namespace AutoMate.Plugins.Email.Activities.Email
{
    /// <summary>
    /// Gets one message by number or by ID.
    /// </summary>
    public class GetSingleMessageActivity : Activity<GetSingleMessageBinder>
    {
    }
}
