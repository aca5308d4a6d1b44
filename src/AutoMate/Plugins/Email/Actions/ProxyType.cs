namespace AutoMate.Plugins.Email.Actions
{
    /// <summary>
    /// The proxy a connection goes through.
    /// </summary>
    public enum ProxyType
    {
        None,
        Default,
        Manual,
        DefaultProxySettings = Default
    }
}
