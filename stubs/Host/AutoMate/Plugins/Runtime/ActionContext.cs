// Stand-in for the host program's plug-in API.
using System;
using System.Collections.Generic;
using AutoMate.Plugins.Types;

namespace AutoMate.Plugins.Runtime
{
    /// <summary>
    /// One running task: its sessions, variables, datasets, log and the host's default settings,
    /// shared by all of its steps.
    /// </summary>
    public class ActionContext
    {
        public Dictionary<String, object> Sessions { get; } = new Dictionary<String, object>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<String, String> Variables { get; } = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<String, DataSet> Datasets { get; } = new Dictionary<String, DataSet>(StringComparer.OrdinalIgnoreCase);

        public List<String> Log { get; } = new List<String>();

        public HostSettings DefaultSettings { get; } = new HostSettings();
    }
}
