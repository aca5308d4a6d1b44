using AutoMate.Plugins.Email.Binders.Exchange;

namespace AutoMate.Plugins.Email.Activities.Exchange
{
    /// <summary>
    /// Gets the objects that match the given properties.
    /// </summary>
    public class GetObjectsActivity : Activity<GetObjectsBinder>
    {
    }
}
