/*
 * Archives every message that matches the step's filter from the session's IMAP/POP3 or Exchange
 * server into a destination folder, and returns one dataset row per archived message. The binder
 * supplies the filter, destination, removal flag and save mode. The server objects come from the
 * email server construct, and IMAP/POP3 is used whenever that reference is set. For a temporary
 * connection the step connects first and, for IMAP/POP3, disconnects afterwards; a persistent one
 * is used as it is. The results gathered inside the Execute delegate are copied into a 13-column
 * DataSet stored under the binder's RResultDataset name.
 */
using System.Collections.Generic;
using System.IO;
using AutoMate.Plugins.Email.Activities.Email;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Binders.Email;
using AutoMate.Plugins.Email.Constructs;
using AutoMate.Plugins.Email.Core;
using AutoMate.Plugins.Email.Datasets;
using AutoMate.Plugins.Email.Filters;
using AutoMate.Plugins.Exceptions;
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Runtime.ThreadExecution;
using AutoMate.Plugins.Types;
using AutoMate.Resources.Plugins.Email;

namespace AutoMate.Plugins.Email.Runtime.Activities.Email
{
    /// <summary>
    /// The attribute names ArchiveAllMessagesActivity as the activity type this runtime executes.
    /// </summary>
    [ActivityRuntime(Executes = typeof(ArchiveAllMessagesActivity))]
    public class ArchiveAllMessagesRuntime : EmailRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            // The binder carries the step's settings; the cast throws InvalidCastException if the
            // activity was given another binder type.
            var binder = (ArchiveAllMessagesBinder)args.Binder;
            EmailServerConstruct emailConstruct = GetEmailServerConstruct(binder);

            // Either reference may be null; the IMAP/POP3 one is tested first in every branch
            // below, so it wins when both are set.
            IGetEmail getEmail = emailConstruct.ImapPop3Server;
            IExchange getExchangeEmail = emailConstruct.ExchangeServer;

            // Only a persistent connection is rejected here when neither server exists; a
            // temporary connection passes this check unchanged.
            if (getEmail == null && getExchangeEmail == null && binder.ConnectionType == ConnectionType.UsePersistent)
            {
                throw new ActivityException(EmailErrors.SessionNotValid, R.ErrorSessionNotValid);
            }

            MessageFilter msgFilter = GetMessageFilter(binder);

            Log(R.ActivityRunningEmailArchiveAllMessages, emailConstruct.From, binder.Destination);

            // Column order must match the positional CreateRow arguments below: File comes first,
            // then the header and body fields, ending with Address.
            DataSet dataSet = new DataSet("File", "Headers", "MessageID", "ReplyAddress",
                                      "FromAddress", "ToAddress", "CCAddress", "Subject", "Body", "BodyHtml",
                                      "Attachments", "DateReceived", "Address");

            // The folder is created before any server call, so the archive call has somewhere to
            // write; Directory.CreateDirectory also builds any missing parent folders.
            if (!Directory.Exists(binder.Destination))
            {
                Directory.CreateDirectory(binder.Destination);
            }

            // Because the list starts empty, if the server call fails and EmailException returns,
            // the loop below adds no rows.
            List<MessageDataset> msgConstructs = new List<MessageDataset>();

            try
            {
                Execute(delegate
                            {
                                // A temporary connection is opened for this step only; a
                                // persistent one is used as already connected by
                                // CreateSessionRuntime.
                                if (binder.ConnectionType == ConnectionType.UseTemporary)
                                {
                                    if (getEmail != null)
                                    {
                                        try
                                        {
                                            getEmail.Connect();
                                            msgConstructs = getEmail.ArchiveAllMessages(msgFilter, binder.RemoveMessage, binder.Destination, binder.SaveMode);
                                        }
                                        finally
                                        {
                                            // Disconnect sits in finally so the IMAP/POP3
                                            // connection is closed even when ArchiveAllMessages
                                            // throws.
                                            getEmail.Disconnect();
                                        }
                                    }
                                    else
                                    {
                                        getExchangeEmail.Connect();
                                        msgConstructs = getExchangeEmail.ArchiveAllMessages(msgFilter, binder.RemoveMessage, binder.Destination, binder.SaveMode);
                                    }
                                }
                                else
                                {
                                    if (getEmail != null)
                                    {
                                        msgConstructs = getEmail.ArchiveAllMessages(msgFilter, binder.RemoveMessage, binder.Destination, binder.SaveMode);
                                    }
                                    else
                                    {
                                        msgConstructs = getExchangeEmail.ArchiveAllMessages(msgFilter, binder.RemoveMessage, binder.Destination, binder.SaveMode);
                                    }
                                }
                            });
            }
            catch (AmAbortException)
            {
                // Abort exceptions are rethrown untouched, so the handler below does not treat
                // them as email errors.
                throw;
            }
            catch (System.Exception ex)
            {
                EmailException(ex);
            }

            foreach (MessageDataset messageConstruct in msgConstructs)
            {
                dataSet.Rows.Add(dataSet.CreateRow(messageConstruct.File,
                                               messageConstruct.Headers,
                                               messageConstruct.MessageID,
                                               messageConstruct.ReplyAddress,
                                               messageConstruct.FromAddress,
                                               messageConstruct.ToAddress,
                                               messageConstruct.CcAddress,
                                               messageConstruct.Subject,
                                               messageConstruct.Body,
                                               messageConstruct.BodyHtml,
                                               messageConstruct.Attachments,
                                               messageConstruct.DateReceived,
                                               messageConstruct.Address));
            }

            // Progress is raised to 85 before the dataset is stored and to 90 once CreateDataset
            // returns.
            Progress = 85;
            CreateDataset(binder.RResultDataset, dataSet);
            Progress = 90;
        }
    }
}
