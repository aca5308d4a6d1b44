// Stand-in for the host program's plug-in API.
namespace AutoMate.Plugins
{
    /// <summary>
    /// A step of a task that takes no settings.
    /// </summary>
    public abstract class Activity
    {
    }

    /// <summary>
    /// A step of a task whose settings the host makes as a new TBinder.
    /// </summary>
    public abstract class Activity<TBinder> : Activity where TBinder : new()
    {
    }
}
