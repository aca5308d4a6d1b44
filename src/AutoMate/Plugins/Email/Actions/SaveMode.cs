namespace AutoMate.Plugins.Email.Actions
{
    /// <summary>
    /// What happens when a file of the same name exists: it is replaced, or the new file gets a
    /// number.
    /// </summary>
    public enum SaveMode
    {
        Overwrite,
        Increment
    }
}
