namespace AutoMate.Plugins.Email.Actions
{
    /// <summary>
    /// The scheme of an Exchange server's address.
    /// </summary>
    public enum HTTPProtocol
    {
        HTTP,
        HTTPS
    }
}
