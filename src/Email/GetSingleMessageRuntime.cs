/*
 * Fetches one message from the ImapPop3Server or the ExchangeServer of the email server construct
 * and publishes it as a dataset with at most one row. The binder chooses between opening a
 * connection for this step (Host) and using a stored session. Attachment options and the target
 * folder are prepared first, and the message is picked by ID or by number. The fetch runs in a
 * delegate handed to ThreadExecution.Execute. Failures other than an abort go to EmailException,
 * and the result dataset is stored even when no message came back.
 */
using System;
using System.IO;
using AutoMate.Plugins.Email.Binders.Email;
using AutoMate.Plugins.Email.Constructs;
using AutoMate.Plugins.Email.Core;
using AutoMate.Plugins.Email.Datasets;
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Types;
using AutoMate.Resources.Plugins.Email;

namespace AutoMate.Plugins.Email.Runtime.Activities.Email
{
    [ActivityRuntime(Executes = typeof(AutoMate.Plugins.Email.Activities.Email.GetSingleMessageActivity))]
    public class GetSingleMessageRuntime : EmailRuntime
    {
        protected override void ExecuteStep(AutoMate.Plugins.Runtime.ExecuteArgs args)
        {
            var binder = (GetSingleMessageBinder)args.Binder;
            var emailServerConstruct = this.GetEmailServerConstruct(binder);

            var getEmail = emailServerConstruct.ImapPop3Server;
            var getExchangeEmail = emailServerConstruct.ExchangeServer;

            // This check runs only in Session mode: both servers being null means the named
            // session holds no usable connection, so the step stops with ErrorSessionNotValid
            // before anything is fetched.
            if (getEmail == null && getExchangeEmail == null && binder.ConnectionType == Actions.ConnectionType.Session)
            {
                throw new ActivityException(Actions.EmailErrors.ErrorConnectingToEmail,
                    AutoMate.Resources.Plugins.Email.R.ErrorSessionNotValid);
            }

            var attachOptions = new AttachmentOptionsConstruct();
            attachOptions.SaveAttachment = binder.SaveAttachments;
            attachOptions.Destination = binder.AttachDestination;
            attachOptions.Mode = binder.SaveMode;

            // The folder is created before the fetch, and only when saving is on and the path is
            // not blank. Directory.CreateDirectory also creates any missing parent folders.
            if (attachOptions.SaveAttachment && !String.IsNullOrWhiteSpace(binder.AttachDestination))
            {
                if (!Directory.Exists(binder.AttachDestination))
                {
                    Directory.CreateDirectory(binder.AttachDestination);
                }
            }

            string messageID = String.Empty;
            int messageNumber = -1;

            // MessageID mode keeps messageNumber at -1 and passes the ID string; any other mode
            // parses the ID as an integer, so a non-numeric ID throws FormatException here,
            // outside the try block.
            if (binder.MessageMode == Actions.MessageMode.MessageID)
                messageID = binder.MessageID;
            else
                messageNumber = Convert.ToInt32(binder.MessageID);

            Log(AutoMate.Resources.Plugins.Email.R.ActivityRunningEmailGetSingleMessage, emailServerConstruct.From);

            // The column order must match the values passed positionally to CreateRow below:
            // twelve names and twelve values, with Headers first and Address last.
            var resultDataset = new DataSet(new[] {"Headers", "MessageID", "ReplyAddress", "FromAddress", "ToAddress", "CCAddress", "Subject", "Body", "BodyHtml", "Attachments", "DateReceived", "Address"});

            // The delegate assigns msg through the closure, and msg is read only after Execute
            // returns. If the server call yields null, the dataset is stored with no rows.
            MessageDataset msg = new MessageDataset();
            try
            {
                ThreadExecution.Function function = () =>
                {
                    // In Host mode the IMAP/POP3 client is connected for this call and
                    // disconnected in finally, even when the fetch throws. The Exchange client is
                    // only connected before its fetch.
                    if (binder.ConnectionType == Actions.ConnectionType.Host)
                    {
                        if (getEmail != null)
                        {
                            try
                            {
                                getEmail.Connect();
                                msg = getEmail.GetSingleMessages(messageNumber, messageID, binder.RemoveMessage, attachOptions);
                            }
                            finally
                            {
                                getEmail.Disconnect();
                            }
                        }
                        else
                        {
                            getExchangeEmail.Connect();
                            // Exchange lookups take only messageID; messageNumber is not passed to
                            // them.
                            msg = getExchangeEmail.GetSingleMessages(messageID, binder.RemoveMessage, attachOptions);
                        }
                    }
                    else
                    {
                        // Session mode uses the connection the session already holds, so no
                        // Connect or Disconnect is made here.
                        if (getEmail != null)
                        {
                            msg = getEmail.GetSingleMessages(messageNumber, messageID, binder.RemoveMessage, attachOptions);
                        }
                        else
                        {
                            msg = getExchangeEmail.GetSingleMessages(messageID, binder.RemoveMessage, attachOptions);
                        }
                    }
                };

                ThreadExecution.Execute(function, this);
            }
            catch (AmAbortException)
            {
                // An abort is rethrown unchanged so that EmailException does not turn it into an
                // email error.
                throw;
            }
            catch (Exception ex)
            {
                this.EmailException(ex);
            }

            if (msg != null)
            {
                resultDataset.Rows.Add(resultDataset.CreateRow(msg.Headers, msg.MessageID, msg.ReplyAddress, msg.FromAddress, msg.ToAddress, msg.CcAddress, msg.Subject, msg.Body, msg.BodyHtml, msg.Attachments, msg.DateReceived, msg.Address));
            }

            Progress = 85;

            // Stores the dataset under the name held in binder.RResultDataset, even when it has no
            // rows.
            this.CreateDataset(binder.RResultDataset, resultDataset);

            Progress = 90;
        }
    }
}
