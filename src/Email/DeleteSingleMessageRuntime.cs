/*
 * Deletes one message from the session's IMAP/POP3 or Exchange server, chosen either by message ID
 * or by message number. MessageMode decides whether the binder's MessageID text is used as an ID
 * or parsed as an integer. The delete then runs inside the Execute delegate. A temporary
 * connection is opened for the step and, for IMAP/POP3, closed in a finally block; a persistent
 * connection is used as it is.
 */
using AutoMate.Plugins.Email.Activities.Email;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Binders.Email;
using AutoMate.Plugins.Email.Constructs;
using AutoMate.Plugins.Email.Core;
using AutoMate.Plugins.Exceptions;
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Runtime.ThreadExecution;
using AutoMate.Resources.Plugins.Email;

namespace AutoMate.Plugins.Email.Runtime.Activities.Email
{
    [ActivityRuntime(Executes = typeof(DeleteSingleMessageActivity))]
    public class DeleteSingleMessageRuntime : EmailRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            var binder = (DeleteSingleMessageBinder)args.Binder;
            EmailServerConstruct emailConstruct = GetEmailServerConstruct(binder);

            IGetEmail getEmail = emailConstruct.ImapPop3Server;
            IExchange getExchangeEmail = emailConstruct.ExchangeServer;

            if (getEmail == null && getExchangeEmail == null && binder.ConnectionType == ConnectionType.UsePersistent)
            {
                throw new ActivityException(EmailErrors.SessionNotValid, R.ErrorSessionNotValid);
            }

            // These are the defaults for the mode not chosen: ID mode leaves the number at -1 and
            // number mode leaves the ID empty. IMAP/POP3 receives both values.
            string messageID = string.Empty;
            int messageNumber = -1;

            // In number mode the text is parsed with Convert.ToInt32, so "7" gives 7. Text that is
            // not an integer throws here, outside the try block, so that error does not go through
            // EmailException.
            if (binder.MessageMode == MessageMode.MessageID) messageID = binder.MessageID;
            else messageNumber = System.Convert.ToInt32(binder.MessageID);

            Log(R.ActivityRunningEmailDeleteSingleMessage, emailConstruct.From);

            try
            {
                Execute(delegate
                            {
                                if (binder.ConnectionType == ConnectionType.UseTemporary)
                                {
                                    if (getEmail != null)
                                    {
                                        try
                                        {
                                            getEmail.Connect();
                                            getEmail.DeleteSingleMessages(messageNumber, messageID);
                                        }
                                        finally
                                        {
                                            getEmail.Disconnect();
                                        }
                                    }
                                    else
                                    {
                                        getExchangeEmail.Connect();
                                        // Exchange is given only the ID string, not the number.
                                        getExchangeEmail.DeleteSingleMessages(messageID);
                                    }
                                }
                                else
                                {
                                    if (getEmail != null)
                                    {
                                        getEmail.DeleteSingleMessages(messageNumber, messageID);
                                    }
                                    else
                                    {
                                        getExchangeEmail.DeleteSingleMessages(messageID);
                                    }
                                }
                            });
            }
            catch (AmAbortException)
            {
                // Abort exceptions are rethrown as they are; other failures go to EmailException.
                throw;
            }
            catch (System.Exception ex)
            {
                EmailException(ex);
            }

            // Progress is set to 90 after the delete finishes or its error is handled.
            Progress = 90;
        }
    }
}
