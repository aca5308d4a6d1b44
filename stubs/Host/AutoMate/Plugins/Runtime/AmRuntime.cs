// Stand-in for the host program's plug-in API.
using System;
using System.Linq;
using System.Reflection;

namespace AutoMate.Plugins.Runtime
{
    /// <summary>
    /// Base of a plug-in's entry class: runs a step through the plug-in's ActivityRuntime whose
    /// attribute names the step's activity.
    /// </summary>
    public abstract class AmRuntime
    {
        public void Execute(Type activity, ExecuteArgs args, ActionContext action)
        {
            Type runtimeType = this.GetType().Assembly.GetTypes().FirstOrDefault(t =>
                t.GetCustomAttribute<ActivityRuntimeAttribute>() != null &&
                t.GetCustomAttribute<ActivityRuntimeAttribute>().Executes == activity);
            if (runtimeType == null)
                throw new InvalidOperationException("No runtime executes " + activity.FullName);

            var runtime = (ActivityRuntime)Activator.CreateInstance(runtimeType);
            runtime.Action = action;
            runtime.Run(args);
        }
    }
}
