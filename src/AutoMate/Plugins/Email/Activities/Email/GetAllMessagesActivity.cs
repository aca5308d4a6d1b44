using AutoMate.Plugins.Email.Binders.Email;

namespace AutoMate.Plugins.Email.Activities.Email
{
    /// <summary>
    /// Gets all messages that pass a filter.
    /// </summary>
    public class GetAllMessagesActivity : Activity<GetAllMessagesBinder>
    {
    }
}
