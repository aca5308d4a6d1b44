namespace AutoMate.Plugins.Email.Actions
{
    /// <summary>
    /// Transport security: none, TLS on connect, or STARTTLS.
    /// </summary>
    public enum Security
    {
        None,
        Implicit,
        Explicit
    }
}
