namespace AutoMate.Plugins.Email.Binders.Email
{
    /// <summary>
    /// Settings of the Delete All Messages step.
    /// </summary>
    public class DeleteAllMessagesBinder : FilterBinder
    {
    }
}
