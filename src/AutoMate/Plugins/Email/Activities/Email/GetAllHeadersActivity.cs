using AutoMate.Plugins.Email.Binders.Email;

namespace AutoMate.Plugins.Email.Activities.Email
{
    /// <summary>
    /// Gets the headers of all messages that pass a filter.
    /// </summary>
    public class GetAllHeadersActivity : Activity<GetAllHeadersBinder>
    {
    }
}
