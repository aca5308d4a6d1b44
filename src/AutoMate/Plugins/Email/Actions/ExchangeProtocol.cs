namespace AutoMate.Plugins.Email.Actions
{
    /// <summary>
    /// The protocols an Exchange server is reached over.
    /// </summary>
    public enum ExchangeProtocol
    {
        WebDav,
        WebServices
    }
}
