namespace AutoMate.Plugins.Email.Actions
{
    /// <summary>
    /// The kinds of Exchange object a step can create or modify.
    /// </summary>
    public enum SlimExchangeObjectType
    {
        Appointment,
        Contact,
        Task
    }
}
