using AutoMate.Plugins.Email.Binders.Exchange;

namespace AutoMate.Plugins.Email.Activities.Exchange
{
    /// <summary>
    /// Moves the objects that match the given properties to a folder.
    /// </summary>
    public class MoveObjectsActivity : Activity<MoveObjectsBinder>
    {
    }
}
