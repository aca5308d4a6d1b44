namespace AutoMate.Plugins.Email.Actions
{
    /// <summary>
    /// How a WebDAV connection logs on.
    /// </summary>
    public enum WebDavAuthentication
    {
        Basic,
        NTLM
    }
}
