/*
 * Deletes one Exchange item by the binder's ObjectID, connecting first when needed and running the
 * work through ThreadExecution.Execute; aborts are rethrown and other failures go to
 * GetExchangeException along with the ObjectID.
 */
using AutoMate.Plugins.Email.Activities.Exchange;
using AutoMate.Plugins.Email.Binders.Exchange;
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Runtime.ThreadExecution;
using AutoMate.Resources.Plugins.Email;
using System;
using AutoMate.Plugins.Email.Constructs;
using AutoMate.Plugins.Email.Core;

namespace AutoMate.Plugins.Email.Runtime.Activities.Exchange
{
    [ActivityRuntime(Executes = typeof(DeleteSingleObjectActivity))]
    public class DeleteSingleObjectRuntime : ExchangeRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            DeleteSingleObjectBinder binder = (DeleteSingleObjectBinder)args.Binder;

            // The log shows the ObjectID that the delete uses.
            Log(R.ActivityRunningExchangeDeleteSingleObject, binder.ObjectID);

            ExchangeConstruct exchangeConstruct = this.GetExchangeConstruct(binder);

            var getExchange = exchangeConstruct.ExchangeServer;

            try
            {
                ThreadExecution.Function function = () =>
                {
                    if (!exchangeConstruct.IsConnected) getExchange.Connect();
                    // No filters are evaluated here; the ObjectID goes to DeleteSingleObject
                    // exactly as the binder holds it.
                    getExchange.DeleteSingleObject(binder.ObjectID);
                };
                ThreadExecution.Execute(function,this);
            }
            catch (AmAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                this.GetExchangeException(ex, binder.ObjectID);
            }

            // This step sets no intermediate progress, so it goes straight to 90.
            this.Progress = 90;
        }
    }
}
