using AutoMate.Plugins.Email.Binders.Exchange;

namespace AutoMate.Plugins.Email.Activities.Exchange
{
    /// <summary>
    /// Creates an appointment, contact or task.
    /// </summary>
    public class CreateObjectActivity : Activity<CreateObjectBinder>
    {
    }
}
