/*
 * Reads the headers of all messages that match the step's filter from the session's IMAP/POP3 or
 * Exchange server and returns them as a dataset. The server objects come from the email server
 * construct, and IMAP/POP3 is used when present. The fetch runs inside the Execute delegate and
 * connects first for a temporary connection. The RemoveMessage flag is passed through to the
 * server call. Each returned MessageDataset becomes one row of a 12-column DataSet stored under
 * the binder's ResultDataset name.
 */
using System.Collections.Generic;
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
    /// <summary>
    /// The attribute's Executes type names the activity this runtime runs, given here with its full
    /// namespace.
    /// </summary>
    [ActivityRuntime(Executes = typeof(AutoMate.Plugins.Email.Activities.Email.GetAllHeadersActivity))]
    public class GetAllHeadersRuntime : EmailRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            var binder = (GetAllHeadersBinder)args.Binder;
            var emailConstruct = GetEmailServerConstruct(binder);

            IGetEmail getEmail = emailConstruct.ImapPop3Server;
            IExchange getExchangeEmail = emailConstruct.ExchangeServer;

            // Only a persistent connection with neither server set is rejected at this point.
            if (getEmail == null && getExchangeEmail == null && binder.ConnectionType == ConnectionType.UsePersistent)
            {
                throw new ActivityException(EmailErrors.SessionNotValid, R.ErrorSessionNotValid);
            }

            MessageFilter msgFilter = GetMessageFilter(binder);

            Log(R.ActivityRunningEmailGetAllHeaders, emailConstruct.From);

            // Unlike the archive step, there is no File column; the column order must match the
            // positional CreateRow arguments below.
            var dataSet = new DataSet("Headers", "MessageID", "ReplyAddress",
                                      "FromAddress", "ToAddress", "CCAddress", "Subject", "Body", "BodyHtml",
                                      "Attachments", "DateReceived", "Address");

            // The empty starting list keeps the loop below from adding rows when the fetch fails
            // and EmailException returns.
            List<MessageDataset> msgConstructs = new List<MessageDataset>();

            try
            {
                Execute(delegate
                            {
                                // For a temporary connection the server is connected inside the
                                // delegate, so connect failures reach the same handler as fetch
                                // failures.
                                if (binder.ConnectionType == ConnectionType.UseTemporary)
                                {
                                    if (getEmail != null)
                                    {
                                        try
                                        {
                                            getEmail.Connect();
                                            msgConstructs = getEmail.GetAllHeaders(binder.RemoveMessage, msgFilter);
                                        }
                                        finally
                                        {
                                            // Disconnect runs in finally so the IMAP/POP3
                                            // connection is closed even when GetAllHeaders throws.
                                            getEmail.Disconnect();
                                        }
                                    }
                                    else
                                    {
                                        getExchangeEmail.Connect();
                                        msgConstructs = getExchangeEmail.GetAllHeaders(binder.RemoveMessage, msgFilter);
                                    }
                                }
                                else
                                {
                                    if (getEmail != null)
                                    {
                                        msgConstructs = getEmail.GetAllHeaders(binder.RemoveMessage, msgFilter);
                                    }
                                    else
                                    {
                                        msgConstructs = getExchangeEmail.GetAllHeaders(binder.RemoveMessage, msgFilter);
                                    }
                                }
                            });
            }
            catch (AmAbortException)
            {
                // Abort exceptions bypass EmailException and propagate unchanged.
                throw;
            }
            catch (System.Exception ex)
            {
                EmailException(ex);
            }

            // Each MessageDataset yields one row, and its CcAddress value fills the CCAddress
            // column.
            foreach (var messageConstruct in msgConstructs)
            {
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

            Progress = 85;
            // The dataset is stored under the binder's ResultDataset name between the 85 and 90
            // progress marks.
            CreateDataset(binder.ResultDataset, dataSet);
            Progress = 90;
        }
    }
}
