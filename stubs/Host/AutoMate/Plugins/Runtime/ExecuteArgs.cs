// Stand-in for the host program's plug-in API.
using System;

namespace AutoMate.Plugins.Runtime
{
    /// <summary>
    /// What the host hands a step: its settings and the session name it names.
    /// </summary>
    public class ExecuteArgs
    {
        public object Binder { get; set; }

        public String SessionName { get; set; }
    }
}
