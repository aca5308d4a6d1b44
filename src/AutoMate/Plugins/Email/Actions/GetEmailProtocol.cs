namespace AutoMate.Plugins.Email.Actions
{
    /// <summary>
    /// The protocols messages can be read over.
    /// </summary>
    public enum GetEmailProtocol
    {
        POP3,
        IMAP,
        WebDav,
        WebServices
    }
}
