// Stand-in for the host program's plug-in API.
using System;
using System.Text.RegularExpressions;
using AutoMate.Plugins.Types;

namespace AutoMate.Plugins.Runtime
{
    /// <summary>
    /// Base of every step's runtime: the task it runs in and the host services a step calls.
    /// </summary>
    public abstract class ActivityRuntime
    {
        public ActionContext Action { get; set; }

        public HostSettings DefaultSettings
        {
            get { return this.Action.DefaultSettings; }
        }

        public int Progress { get; set; }

        public void Run(ExecuteArgs args)
        {
            this.ExecuteStep(args);
        }

        protected abstract void ExecuteStep(ExecuteArgs args);

        protected void Log(String format, params object[] args)
        {
            this.Action.Log.Add(String.Format(format, args));
        }

        /// <summary>
        /// Replaces each %name% by the task variable of that name.
        /// </summary>
        protected String Evaluate(String expression)
        {
            if (expression == null)
                return null;
            return Regex.Replace(expression, "%(\\w+)%", m =>
                this.Action.Variables.TryGetValue(m.Groups[1].Value, out var value) ? value : m.Value);
        }

        /// <summary>
        /// Stored passwords are kept as typed here, so the text comes back as it is.
        /// </summary>
        protected String Decrypt(String text)
        {
            return text;
        }

        protected void CreateDataset(String name, DataSet dataSet)
        {
            this.Action.Datasets[name] = dataSet;
        }

        protected void UpdateVariable(String name, String value)
        {
            this.Action.Variables[name] = value;
        }

        /// <summary>
        /// Runs the action; an ActivityException it throws is logged instead of failing the step.
        /// </summary>
        protected void Muffle(System.Action action)
        {
            try
            {
                action();
            }
            catch (ActivityException e)
            {
                this.Log("{0}: {1}", e.Code, e.Message);
            }
        }

        protected void Execute(AutoMate.Plugins.ThreadExecution.Function function)
        {
            AutoMate.Plugins.ThreadExecution.Execute(function, this);
        }
    }
}
