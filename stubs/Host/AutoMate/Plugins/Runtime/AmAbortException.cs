// Stand-in for the host program's plug-in API.
using System;

namespace AutoMate.Plugins.Runtime
{
    /// <summary>
    /// Thrown when the task is stopped; steps pass it on untouched.
    /// </summary>
    public class AmAbortException : Exception
    {
    }
}
