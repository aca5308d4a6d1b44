/*
 * Deletes every message that matches the step's filter from the session's IMAP/POP3 or Exchange
 * server. The server objects come from the email server construct and the filter from
 * GetMessageFilter, and the deletion runs inside the Execute delegate. A temporary connection is
 * opened for the step and, for IMAP/POP3, closed again in a finally block; a persistent connection
 * is used as it is. No dataset is produced.
 */
using AutoMate.Plugins.Email.Activities.Email;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Binders.Email;
using AutoMate.Plugins.Email.Core;
using AutoMate.Plugins.Email.Filters;
using AutoMate.Plugins.Exceptions;
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Runtime.ThreadExecution;
using AutoMate.Resources.Plugins.Email;

namespace AutoMate.Plugins.Email.Runtime.Activities.Email
{
    [ActivityRuntime(Executes = typeof(DeleteAllMessagesActivity))]
    public class DeleteAllMessagesRuntime : EmailRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            var binder = (DeleteAllMessagesBinder)args.Binder;
            var emailConstruct = GetEmailServerConstruct(binder);

            IGetEmail getEmail = emailConstruct.ImapPop3Server;
            IExchange getExchangeEmail = emailConstruct.ExchangeServer;

            // Only a persistent connection with neither server set is rejected; a temporary one
            // goes on to the branch below.
            if (getEmail == null && getExchangeEmail == null && binder.ConnectionType == ConnectionType.UsePersistent)
            {
                throw new ActivityException(EmailErrors.SessionNotValid, R.ErrorSessionNotValid);
            }

            MessageFilter msgFilter = GetMessageFilter(binder);

            Log(R.ActivityRunningEmailDeleteAllMessages, emailConstruct.From);

            try
            {
                Execute(delegate
                            {
                                // IMAP/POP3 is checked first, so Exchange is used only when that
                                // reference is null.
                                if (binder.ConnectionType == ConnectionType.UseTemporary)
                                {
                                    if (getEmail != null)
                                    {
                                        try
                                        {
                                            getEmail.Connect();
                                            getEmail.DeleteAllMessages(msgFilter);
                                        }
                                        finally
                                        {
                                            // The finally closes the IMAP/POP3 connection even
                                            // when DeleteAllMessages throws.
                                            getEmail.Disconnect();
                                        }
                                    }
                                    else
                                    {
                                        getExchangeEmail.Connect();
                                        getExchangeEmail.DeleteAllMessages(msgFilter);
                                    }
                                }
                                else
                                {
                                    if (getEmail != null)
                                    {
                                        getEmail.DeleteAllMessages(msgFilter);
                                    }
                                    else
                                    {
                                        getExchangeEmail.DeleteAllMessages(msgFilter);
                                    }
                                }
                            });
            }
            catch (AmAbortException)
            {
                // Abort exceptions escape unchanged; any other failure, including a connect error
                // inside the delegate, is passed to EmailException.
                throw;
            }
            catch (System.Exception ex)
            {
                EmailException(ex);
            }

            // Progress jumps to 90 once the delete call has returned or its error has been
            // handled.
            Progress = 90;
        }
    }
}
