/*
 * Opens a connection to the email server described by the binder and stores the connected
 * construct as a named session for later email steps. BuildEmailServerConstruct creates the server
 * objects. The Execute delegate then connects the one matching the protocol, and the construct is
 * added to Action.Sessions under args.SessionName.
 */
using AutoMate.Plugins.Email.Activities.Email;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Binders.Email;
using AutoMate.Plugins.Email.Constructs;
using AutoMate.Plugins.Exceptions;
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Runtime.ThreadExecution;
using AutoMate.Resources.Plugins.Email;

namespace AutoMate.Plugins.Email.Runtime.Activities.Email
{
    [ActivityRuntime(Executes = typeof(CreateSessionActivity))]
    public class CreateSessionRuntime : EmailRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            var binder = (CreateSessionBinder)args.Binder;

            Log(R.ActivityRunningExchangeCreateSession, args.SessionName);

            EmailServerConstruct emailServerConstruct = BuildEmailServerConstruct(binder);

            try
            {
                Execute(delegate
                            {
                                // SMTP, IMAP and POP3 each have their own server object; any other
                                // protocol is treated as Exchange.
                                if (binder.ProtocolType == EmailProtocol.SMTP) emailServerConstruct.SmtpServer.Connect();
                                else if (binder.ProtocolType == EmailProtocol.IMAP || binder.ProtocolType == EmailProtocol.POP3) emailServerConstruct.ImapPop3Server.Connect();
                                else emailServerConstruct.ExchangeServer.Connect();

                                // IsConnected becomes true only if Connect returned without
                                // throwing.
                                emailServerConstruct.IsConnected = true;
                            });
            }
            catch (AmAbortException)
            {
                // Abort exceptions pass through unchanged; other failures go to EmailException.
                throw;
            }
            catch (System.Exception ex)
            {
                EmailException(ex);
            }

            // EndSessionRuntime looks up and removes the construct by this same name.
            Action.Sessions.Add(args.SessionName, emailServerConstruct);

            Progress = 90;
        }
    }
}
