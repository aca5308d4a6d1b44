namespace AutoMate.Plugins.Email.Binders.Exchange
{
    /// <summary>
    /// Settings of the Delete Objects step.
    /// </summary>
    public class DeleteObjectsBinder : ObjectsBinder
    {
    }
}
