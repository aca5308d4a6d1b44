// Stand-in for the host program's plug-in API.
using System;
using AutoMate.Plugins.Exceptions;

namespace AutoMate.Plugins.Runtime
{
    /// <summary>
    /// A step's failure, with its error code and a message formatted from its arguments.
    /// </summary>
    public class ActivityException : PluginException
    {
        public ActivityException(Enum code, String message, params object[] args)
            : base(code, args == null || args.Length == 0 ? message : String.Format(message, args))
        {
        }
    }
}
