namespace AutoMate.Plugins.Email.Actions
{
    /// <summary>
    /// The protocols a message can be sent over.
    /// </summary>
    public enum SendEmailProtocol
    {
        SMTP,
        WebDav,
        WebServices
    }
}
