using AutoMate.Plugins.Email.Actions;

namespace AutoMate.Plugins.Email.Binders.Email
{
    /// <summary>
    /// Settings of the Create Session step.
    /// </summary>
    public class CreateSessionBinder : EmailConnectionBinder
    {
        public EmailProtocol ProtocolType { get; set; }
    }
}
