namespace AutoMate.Plugins.Email.Actions
{
    /// <summary>
    /// A message's sensitivity.
    /// </summary>
    public enum Sensitivity
    {
        Normal,
        Personal,
        Private,
        Confidential
    }
}
