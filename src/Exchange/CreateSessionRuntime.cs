/*
 * Opens an Exchange connection and stores it as a named session for later steps. The construct is
 * built from the binder, connected inside ThreadExecution.Execute, and flagged as connected.
 * GetExchangeException throws on every path, so the session is added to Action.Sessions only after
 * a successful connect.
 */
using System;
using AutoMate.Plugins.Email.Binders.Exchange;
using AutoMate.Plugins.Email.Constructs;
using AutoMate.Plugins.Email.Core;
using AutoMate.Plugins.Runtime;

namespace AutoMate.Plugins.Email.Runtime.Activities.Exchange
{
    [ActivityRuntime(Executes = typeof(AutoMate.Plugins.Email.Activities.Exchange.CreateSessionActivity))]
    public class CreateSessionRuntime : ExchangeRuntime
    {
        protected override void ExecuteStep(AutoMate.Plugins.Runtime.ExecuteArgs args)
        {
            var binder = (CreateSessionBinder)args.Binder;

            Log(AutoMate.Resources.Plugins.Email.R.ActivityRunningExchangeCreateSession, args.SessionName);

            var exchangeConstruct = BuildExchangeConstruct(binder);

            IExchange getExchange = exchangeConstruct.ExchangeServer;

            try
            {
                ThreadExecution.Function function = () =>
                {
                    getExchange.Connect();
                    // GetOrMoveObjects reads this flag and calls Connect only when it is false, so
                    // later steps reuse this connection.
                    exchangeConstruct.IsConnected = true;
                };

                ThreadExecution.Execute(function, this);
            }
            catch (AmAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                this.GetExchangeException(ex);
            }

            this.Action.Sessions.Add(args.SessionName, exchangeConstruct);

            this.Progress = 90;
        }
    }
}
