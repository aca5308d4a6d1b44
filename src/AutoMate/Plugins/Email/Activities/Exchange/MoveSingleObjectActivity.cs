using AutoMate.Plugins.Email.Binders.Exchange;

namespace AutoMate.Plugins.Email.Activities.Exchange
{
    /// <summary>
    /// Moves one object by ID to a folder.
    /// </summary>
    public class MoveSingleObjectActivity : Activity<MoveSingleObjectBinder>
    {
    }
}
