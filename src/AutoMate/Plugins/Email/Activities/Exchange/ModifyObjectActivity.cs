using AutoMate.Plugins.Email.Binders.Exchange;

namespace AutoMate.Plugins.Email.Activities.Exchange
{
    /// <summary>
    /// Changes the given properties of one object.
    /// </summary>
    public class ModifyObjectActivity : Activity<ModifyObjectBinder>
    {
    }
}
