using System;
using System.Net.Mail;
using AutoMate.Plugins.Email.Activities.Email;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Binders.Email;
using AutoMate.Plugins.Email.Constructs;
using AutoMate.Plugins.Exceptions;
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Runtime.ThreadExecution;
using AutoMate.Plugins.Types;
using AutoMate.Resources.Plugins.Email;

namespace AutoMate.Plugins.Email.Runtime.Activities.Email
{
    /// <summary>
    /// Closes a named session and removes it from the shared list.
    /// </summary>
    [ActivityRuntime(Executes = typeof(EndSessionActivity))]
    public class EndSessionRuntime : ActivityRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            Log(R.ActivityRunningEmailEndSession, args.SessionName);

            Progress = 30;
            // The session is looked up by name; the "as" cast gives null if the stored object is
            // not an email session, and the step stops with a session error.
            var emailConstruct = Action.Sessions[args.SessionName] as EmailServerConstruct;
            if (emailConstruct == null)
                throw new ActivityException(EmailErrors.SessionNotValid, R.ErrorSessionNotValid);

            // Only the SMTP and IMAP/POP servers are disconnected here.
            if (emailConstruct.SmtpServer != null) emailConstruct.SmtpServer.Disconnect();
            if (emailConstruct.ImapPop3Server != null) emailConstruct.ImapPop3Server.Disconnect();

            // The session is removed after disconnecting, so the name can be reused.
            Action.Sessions.Remove(args.SessionName);

            Progress = 90;
        }
    }
}
