namespace AutoMate.Plugins.Email.Actions
{
    /// <summary>
    /// The kinds of Exchange object a step can find, move or delete.
    /// </summary>
    public enum ExchangeObjectType
    {
        Appointment,
        Contact,
        Email,
        Task
    }
}
