using AutoMate.Plugins.Email.Binders.Email;

namespace AutoMate.Plugins.Email.Activities.Email
{
    /// <summary>
    /// Deletes one message by number or by ID.
    /// </summary>
    public class DeleteSingleMessageActivity : Activity<DeleteSingleMessageBinder>
    {
    }
}
