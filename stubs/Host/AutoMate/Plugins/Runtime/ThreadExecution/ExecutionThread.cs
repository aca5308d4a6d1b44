// Stand-in for the host program's plug-in API.
using System;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace AutoMate.Plugins.Runtime.ThreadExecution
{
    /// <summary>
    /// One worker thread; an exception thrown by the work is thrown again to the caller.
    /// </summary>
    public class ExecutionThread
    {
        private readonly AutoMate.Plugins.ThreadExecution.Function function;

        public ExecutionThread(AutoMate.Plugins.ThreadExecution.Function function)
        {
            this.function = function;
        }

        public void Run()
        {
            ExceptionDispatchInfo error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    this.function();
                }
                catch (Exception e)
                {
                    error = ExceptionDispatchInfo.Capture(e);
                }
            });
            thread.Start();
            thread.Join();
            if (error != null)
                error.Throw();
        }
    }
}
