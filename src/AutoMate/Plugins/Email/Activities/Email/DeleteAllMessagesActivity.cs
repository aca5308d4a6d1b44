using AutoMate.Plugins.Email.Binders.Email;

namespace AutoMate.Plugins.Email.Activities.Email
{
    /// <summary>
    /// Deletes all messages that pass a filter.
    /// </summary>
    public class DeleteAllMessagesActivity : Activity<DeleteAllMessagesBinder>
    {
    }
}
