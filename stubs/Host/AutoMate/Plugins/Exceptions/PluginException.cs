// Stand-in for the host program's plug-in API.
using System;

namespace AutoMate.Plugins.Exceptions
{
    /// <summary>
    /// An error a plug-in reports to the host, with the plug-in's own error code.
    /// </summary>
    public class PluginException : Exception
    {
        public PluginException(Enum code, String message) : base(message)
        {
            this.Code = code;
        }

        public Enum Code { get; private set; }
    }
}
