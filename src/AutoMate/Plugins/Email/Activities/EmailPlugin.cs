namespace AutoMate.Plugins.Email.Activities
{
    /// <summary>
    /// Defines the email plug-in; its assembly holds the plug-in's activities.
    /// </summary>
    public class EmailPlugin
    {
    }
}
