namespace AutoMate.Plugins.Email.Actions
{
    /// <summary>
    /// How an Exchange object's property is compared with the given value.
    /// </summary>
    public enum Operator
    {
        Equals,
        GreaterThanOrEquals,
        LessThanOrEquals
    }
}
