// Stand-in for the host program's plug-in API.
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Runtime.ThreadExecution;

namespace AutoMate.Plugins
{
    /// <summary>
    /// Runs a step's work on a worker thread and waits for it.
    /// </summary>
    public static class ThreadExecution
    {
        public delegate void Function();

        public static void Execute(Function function, ActivityRuntime runtime)
        {
            new ExecutionThread(function).Run();
        }
    }
}
