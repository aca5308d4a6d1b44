using AutoMate.Plugins.Email.Binders.Exchange;

namespace AutoMate.Plugins.Email.Activities.Exchange
{
    /// <summary>
    /// Deletes the objects that match the given properties.
    /// </summary>
    public class DeleteObjectsActivity : Activity<DeleteObjectsBinder>
    {
    }
}
