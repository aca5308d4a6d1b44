using AutoMate.Plugins.Email.Binders.Email;

namespace AutoMate.Plugins.Email.Activities.Email
{
    /// <summary>
    /// Saves all messages that pass a filter as .eml files.
    /// </summary>
    public class ArchiveAllMessagesActivity : Activity<ArchiveAllMessagesBinder>
    {
    }
}
