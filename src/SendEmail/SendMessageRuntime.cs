/*
 * Sends one message over SMTP when the email construct has an SmtpServer, and otherwise through
 * its ExchangeServer. The binder decides whether this step opens its own connection or sends on a
 * stored session. The message construct is built before the send delegate runs in
 * ThreadExecution.Execute, and any failure other than an abort goes to EmailException.
 */
using System;
using AutoMate.Plugins.Email.Binders.Email;
using AutoMate.Plugins.Email.Constructs;
using AutoMate.Plugins.Runtime;
using AutoMate.Resources.Plugins.Email;

namespace AutoMate.Plugins.Email.Runtime.Activities.SendEmail
{
    [ActivityRuntime(Executes = typeof(AutoMate.Plugins.Email.Activities.Email.SendMessageActivity))]
    public class SendMessageRuntime : Activities.Email.EmailRuntime
    {
        protected override void ExecuteStep(AutoMate.Plugins.Runtime.ExecuteArgs args)
        {
            var binder = (SendMessageBinder)args.Binder;

            this.Progress = 20;

            this.Log(R.ActivityRunningEmailSendMessage1, binder.Subject, binder.RTo, binder.RFrom);

            var emailServerConstruct = this.GetEmailServerConstruct(binder);
            var sendEmail = emailServerConstruct.SmtpServer;
            var sendExchangeEmail = emailServerConstruct.ExchangeServer;

            // Checked only in Session mode: both servers being null means the named session holds
            // no usable connection, so the step stops before the message is built.
            if (sendEmail == null && sendExchangeEmail == null && binder.ConnectionType == Actions.ConnectionType.Session)
            {
                throw new ActivityException(Actions.EmailErrors.ErrorConnectingToEmail,
                    AutoMate.Resources.Plugins.Email.R.ErrorSessionNotValid);
            }

            this.Progress = 30;

            var msgConstruct = this.GetMessageConstruct(binder);

            ThreadExecution.Function action = delegate
            {
                // ConnectAndSend and Host both connect first. The SMTP client is disconnected in
                // finally, so a failed send still closes it, while the Exchange client is only
                // connected. Any other connection type sends on the session's existing connection.
                if (binder.ConnectionType == Actions.ConnectionType.ConnectAndSend || binder.ConnectionType == Actions.ConnectionType.Host)
                {
                    if (sendEmail != null)
                    {
                        try
                        {
                            sendEmail.Connect();
                            sendEmail.SendEmail(msgConstruct);
                        }
                        finally
                        {
                            sendEmail.Disconnect();
                        }
                    }
                    else
                    {
                        sendExchangeEmail.Connect();
                        sendExchangeEmail.SendEmail(msgConstruct);
                    }
                }
                else
                {
                    if (sendEmail != null)
                    {
                        sendEmail.SendEmail(msgConstruct);
                    }
                    else
                    {
                        sendExchangeEmail.SendEmail(msgConstruct);
                    }
                }
            };

            try
            {
                ThreadExecution.Execute(action, this);
            }
            catch (AmAbortException)
            {
                // Rethrown unchanged so that an abort is not reported as a send failure.
                throw;
            }
            catch (Exception ex)
            {
                this.EmailException(ex);
            }

            this.Progress = 90;
        }
    }
}
