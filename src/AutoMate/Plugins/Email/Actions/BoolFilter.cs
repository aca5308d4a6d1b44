namespace AutoMate.Plugins.Email.Actions
{
    /// <summary>
    /// A yes/no filter that may be left out.
    /// </summary>
    public enum BoolFilter
    {
        Undefined,
        True,
        False
    }
}
