namespace AutoMate.Plugins.Email.Actions
{
    /// <summary>
    /// The protocols an email session can use.
    /// </summary>
    public enum EmailProtocol
    {
        SMTP,
        IMAP,
        POP3,
        WebDav,
        WebServices
    }
}
