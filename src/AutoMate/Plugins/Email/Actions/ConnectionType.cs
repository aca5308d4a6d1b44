namespace AutoMate.Plugins.Email.Actions
{
    /// <summary>
    /// How a step reaches its server: a connection of its own, a session, or the host's default
    /// mail settings. The steps name one setting in three vocabularies.
    /// </summary>
    public enum ConnectionType
    {
        Host,
        Session,
        UseAutoMateDefaults,
        UseTemporary = Host,
        ConnectAndSend = UseAutoMateDefaults,
        UsePersistent = Session,
        UseSessionName = Session
    }
}
