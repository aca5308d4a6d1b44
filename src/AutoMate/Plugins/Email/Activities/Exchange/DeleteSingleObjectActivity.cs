using AutoMate.Plugins.Email.Binders.Exchange;

namespace AutoMate.Plugins.Email.Activities.Exchange
{
    /// <summary>
    /// Deletes one object by ID.
    /// </summary>
    public class DeleteSingleObjectActivity : Activity<DeleteSingleObjectBinder>
    {
    }
}
