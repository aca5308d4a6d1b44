// Stand-in for the host program's plug-in API.
using System;

namespace AutoMate.Plugins.Runtime
{
    /// <summary>
    /// Names the activity that a runtime class executes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityRuntimeAttribute : Attribute
    {
        public Type Executes { get; set; }
    }
}
