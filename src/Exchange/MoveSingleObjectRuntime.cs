/*
 * Moves one Exchange item, given by the binder's ObjectID, into the binder's Folder, connecting
 * first if the construct is not connected. The move runs through ThreadExecution. Abort exceptions
 * pass straight up, while any other failure goes to GetExchangeException together with the
 * ObjectID.
 */
using System;

using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Email.Activities.Exchange;
using AutoMate.Plugins.Email.Binders.Exchange;
using AutoMate.Plugins.Email.Core;
using AutoMate.Plugins.Email.Constructs;

using AutoMate.Resources.Plugins.Email;

namespace AutoMate.Plugins.Email.Runtime.Activities.Exchange
{
    [ActivityRuntime(Executes = typeof(MoveSingleObjectActivity))]
    public class MoveSingleObjectRuntime : ExchangeRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            // Any binder that is not a MoveSingleObjectBinder makes this cast throw.
            MoveSingleObjectBinder binder = (MoveSingleObjectBinder)args.Binder;

            // The log names the same ObjectID and Folder that the move below uses.
            Log(R.ActivityRunningExchangeMoveSingleObject, new Object[] { binder.ObjectID, binder.Folder });

            ExchangeConstruct exchangeConstruct = GetExchangeConstruct(binder);

            IExchange getExchange = exchangeConstruct.ExchangeServer;

            // Progress reaches 30 before the move starts and 90 only after the move call or its
            // error handling returns.
            this.Progress = 30;

            ThreadExecution.Function function =
                delegate
                {
                    if (!exchangeConstruct.IsConnected)
                        getExchange.Connect();

                    getExchange.MoveSingleObject(binder.ObjectID, binder.Folder);
                };

            try
            {
                ThreadExecution.Execute(function, this);
            }
            catch (AmAbortException) { throw; }
            catch (Exception e)
            {
                GetExchangeException(e, new Object[] { binder.ObjectID });
            }
            this.Progress = 90;
        }
    }
}
