namespace AutoMate.Plugins.Email.Actions
{
    /// <summary>
    /// How a single message is picked: by its 1-based number in the folder or by its ID on the
    /// server.
    /// </summary>
    public enum MessageMode
    {
        MessageNumber,
        MessageID
    }
}
