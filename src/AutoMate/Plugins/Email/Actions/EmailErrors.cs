/*
 * The twenty members have no explicit values, so each one's number is its position counting from
 * zero: EmailFailed is 0 and ErrorUnknownError is 19. Adding a member in the middle renumbers
 * every member after it.
 */
namespace AutoMate.Plugins.Email.Actions
{
    /// <summary>
    /// The plug-in's error codes.
    /// </summary>
    public enum EmailErrors
    {
        EmailFailed,
        HostNotFound,
        CouldNotLogOnUser,
        ConnectionRefused,
        MessageDoesNotExist,
        TimeOut,
        CertificationError,
        WrongFromEmail,
        UnauthorizedAccess,
        InvalidURI,
        FileNotExist,
        AttachmentsNotFound,
        MailServerNotFound,
        SessionNotValid,
        ErrorConnectingToEmail,
        NoMessagesCollected,
        ErrorUnauthorizedAccess,
        ErrorUri,
        ErrorItemNotFound,
        ErrorUnknownError
    }
}
