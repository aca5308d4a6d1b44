namespace AutoMate.Plugins.Email.Actions
{
    /// <summary>
    /// A message's importance.
    /// </summary>
    public enum Priority
    {
        Normal,
        High,
        Low
    }
}
