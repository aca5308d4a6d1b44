/*
 * Ends a named Exchange session by removing its stored construct from Action.Sessions, after
 * logging the session name. No Disconnect call is made here.
 */
using AutoMate.Plugins.Email.Constructs;
using AutoMate.Plugins.Runtime;

namespace AutoMate.Plugins.Email.Runtime.Activities.Exchange
{
    [ActivityRuntime(Executes = typeof(AutoMate.Plugins.Email.Activities.Exchange.EndSessionActivity))]
    public class EndSessionRuntime : ActivityRuntime
    {
        protected override void ExecuteStep(AutoMate.Plugins.Runtime.ExecuteArgs args)
        {
            Log(AutoMate.Resources.Plugins.Email.R.ActivityRunningExchangeEndSession, args.SessionName);

            Progress = 30;

            this.Action.Sessions.Remove(args.SessionName); 

            this.Progress = 90;
        }
    }
}
