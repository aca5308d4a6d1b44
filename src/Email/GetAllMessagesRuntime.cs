/*
 * Downloads all messages that match the step's filter from the session's IMAP/POP3 or Exchange
 * server, can save their attachments, and returns them as a dataset. The binder's attachment
 * settings are bundled into an AttachmentOptionsConstruct. That object is passed to the server
 * call along with the filter and the RemoveMessage flag. The fetch runs inside the Execute
 * delegate and connects first for a temporary connection. Each returned MessageDataset becomes one
 * row of a 12-column DataSet stored under the binder's RResultDataset name.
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
using AutoMate.Plugins.Types;
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Runtime.ThreadExecution;
using AutoMate.Resources.Plugins.Email;

namespace AutoMate.Plugins.Email.Runtime.Activities.Email
{
    [ActivityRuntime(Executes = typeof(GetAllMessagesActivity))]
    public class GetAllMessagesRuntime : EmailRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            var binder = (GetAllMessagesBinder)args.Binder;
            var emailConstruct = GetEmailServerConstruct(binder);

            IGetEmail getEmail = emailConstruct.ImapPop3Server;
            IExchange getExchangeEmail = emailConstruct.ExchangeServer;

            // Only a persistent connection with neither server set is rejected here.
            if (getEmail == null && getExchangeEmail == null && binder.ConnectionType == ConnectionType.UsePersistent)
            {
                throw new ActivityException(EmailErrors.SessionNotValid, R.ErrorSessionNotValid);
            }

            MessageFilter msgFilter = GetMessageFilter(binder);

            // The options object carries the save flag, folder and save mode to whichever server
            // is called, so both server types get the same settings.
            AttachmentOptionsConstruct attachOptions = new AttachmentOptionsConstruct();
            attachOptions.SaveAttachment = binder.SaveAttachments;
            attachOptions.Destination = binder.AttachDestination;
            attachOptions.Mode = binder.SaveMode;

            // The attachment folder is created only when saving is on and a non-blank path is
            // given; a blank path skips creation and is passed on as it is.
            if (attachOptions.SaveAttachment && !string.IsNullOrWhiteSpace(binder.AttachDestination))
            {
                if (!Directory.Exists(binder.AttachDestination))
                {
                    Directory.CreateDirectory(binder.AttachDestination);
                }
            }

            Log(R.ActivityRunningEmailGetAllMessages, emailConstruct.From);

            var dataSet = new DataSet("Headers", "MessageID", "ReplyAddress",
                                      "FromAddress", "ToAddress", "CCAddress", "Subject", "Body", "BodyHtml",
                                      "Attachments", "DateReceived", "Address");

            // The list starts empty, so a failed fetch whose error EmailException handles produces
            // an empty dataset.
            List<MessageDataset> msgConstructs = new List<MessageDataset>();

            try
            {
                Execute(delegate
                            {
                                // IMAP/POP3 is checked first in both branches, so Exchange is used
                                // only when the IMAP/POP3 reference is null.
                                if (binder.ConnectionType == ConnectionType.UseTemporary)
                                {
                                    if (getEmail != null)
                                    {
                                        try
                                        {
                                            getEmail.Connect();
                                            msgConstructs = getEmail.GetAllMessages(msgFilter, binder.RemoveMessage, attachOptions);
                                        }
                                        finally
                                        {
                                            // The finally closes the IMAP/POP3 connection even
                                            // when GetAllMessages throws.
                                            getEmail.Disconnect();
                                        }
                                    }
                                    else
                                    {
                                        getExchangeEmail.Connect();
                                        msgConstructs = getExchangeEmail.GetAllMessages(msgFilter, binder.RemoveMessage, attachOptions);
                                    }
                                }
                                else
                                {
                                    if (getEmail != null)
                                    {
                                        msgConstructs = getEmail.GetAllMessages(msgFilter, binder.RemoveMessage, attachOptions);
                                    }
                                    else
                                    {
                                        msgConstructs = getExchangeEmail.GetAllMessages(msgFilter, binder.RemoveMessage, attachOptions);
                                    }
                                }
                            });
            }
            catch (AmAbortException)
            {
                // Abort exceptions propagate unchanged rather than being handled as email errors.
                throw;
            }
            catch (System.Exception ex)
            {
                EmailException(ex);
            }

            foreach (var messageConstruct in msgConstructs)
            {
                // The arguments are positional and follow the column order above, from Headers
                // through Address.
                dataSet.Rows.Add(dataSet.CreateRow(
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

            // Progress moves to 85 before the dataset is stored under RResultDataset and to 90
            // after.
            Progress = 85;
            CreateDataset(binder.RResultDataset, dataSet);
            Progress = 90;
        }
    }
}
