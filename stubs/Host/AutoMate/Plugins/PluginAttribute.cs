// Stand-in for the host program's plug-in API.
using System;

namespace AutoMate.Plugins
{
    /// <summary>
    /// Marks a plug-in's entry class; DefinedBy names the class that defines the plug-in and whose
    /// assembly holds its activities.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public Type DefinedBy { get; set; }
    }
}
