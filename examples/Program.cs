/*
 * Reads a task file, turns each line into a host setting, a pause or a plug-in step, and runs the
 * steps one after another against a single ActionContext. That context is the shared state:
 * variables and datasets left by one step feed later values through Evaluate. Fill sets binder and
 * settings properties by reflection, using ParseProperty for property lists, and Print shows
 * datasets. Any line reading %name% must come after the step that sets it, because each line is
 * evaluated only when it is reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using AutoMate.Plugins;
using AutoMate.Plugins.Email.Binders.Email;
using AutoMate.Plugins.Email.Data;
using AutoMate.Plugins.Email.Runtime;
using AutoMate.Plugins.Exceptions;
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Types;

namespace Example
{
    /// <summary>
    /// Does the host's part for a task file: one step a line ("Email.GetAllMessages
    /// ConnectionType=Session SessionName=s1 RResultDataset=mail"), or the host's default settings
    /// ("Mail Protocol=SMTP Hostname=127.0.0.1 Port=2525", "Proxy Type=None"), or "Wait seconds".
    /// Each step's binder is made from its activity, %name% in a value is replaced by the task
    /// variable (%dataset.Column% by the first row's value), and the steps run in order through the
    /// plug-in entry in one task; the log and each dataset made are printed.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Needs the task file path in args[0]. Returns 1 at the first failing step and 0 once
        /// every line has run.
        /// </summary>
        public static int Main(String[] args)
        {
            var entry = typeof(EmailPluginRuntime);
            var plugin = (AmRuntime)Activator.CreateInstance(entry);
            var activities = entry.GetCustomAttribute<PluginAttribute>().DefinedBy.Assembly;
            var task = new ActionContext();
            // Counts the log entries already printed, so each step prints only its own new
            // entries.
            int logged = 0;

            foreach (String line in File.ReadAllLines(args[0]).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                String step = line.Split(' ')[0];
                // A value is either a quoted run, whose quotes are stripped, or a run of
                // non-spaces. For example Subject="Hi %who%" with variable who=Bob gives Subject →
                // "Hi Bob". A key repeated on one line makes ToDictionary throw.
                var values = Regex.Matches(line, "(\\w+)=(\"[^\"]*\"|\\S*)").ToDictionary(
                    m => m.Groups[1].Value, m => Evaluate(task, m.Groups[2].Value.Trim('"')));

                if (step == "Wait")
                {
                    // The second word is the number of seconds: "Wait 1.5" sleeps one and a half
                    // seconds.
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(Double.Parse(line.Split(' ')[1])));
                    continue;
                }
                if (step == "Mail" || step == "Proxy")
                {
                    // These lines only change the task's default settings. They are not printed
                    // and run nothing.
                    Fill(step == "Mail" ? task.DefaultSettings.Mail : (object)task.DefaultSettings.Proxy, values);
                    continue;
                }

                Console.WriteLine("== " + line);
                // "Email.GetAllMessages" becomes
                // AutoMate.Plugins.Email.Activities.Email.GetAllMessagesActivity. An unknown name
                // throws here, outside the try.
                var activity = activities.GetType("AutoMate.Plugins.Email.Activities." + step + "Activity", true);
                // Activities derived from Activity<T> get a new T as their binder. Those derived
                // from plain Activity, such as EndSession, get null.
                var binderType = activity.BaseType.IsGenericType ? activity.BaseType.GetGenericArguments()[0] : null;
                var binder = binderType == null ? null : Activator.CreateInstance(binderType);
                if (binder != null)
                    Fill(binder, values);

                // This copy lets the loop below spot datasets that are new or replaced by another
                // instance. A dataset changed in place is not printed.
                var before = new Dictionary<String, DataSet>(task.Datasets);
                try
                {
                    plugin.Execute(activity, new ExecuteArgs { Binder = binder, SessionName = values.GetValueOrDefault("SessionName") }, task);
                }
                catch (Exception e)
                {
                    Console.WriteLine("FAILED {0}: {1}", e is PluginException ? ((PluginException)e).Code : (object)e.GetType().Name, e.Message);
                    return 1;
                }
                finally
                {
                    // Runs on failure too, so a failed step's log lines appear before the return.
                    foreach (String message in task.Log.Skip(logged))
                        Console.WriteLine("log: " + message);
                    logged = task.Log.Count;
                }

                foreach (var dataset in task.Datasets.Where(d => !before.ContainsKey(d.Key) || before[d.Key] != d.Value))
                    Print(dataset.Key, dataset.Value);
            }
            foreach (var variable in task.Variables)
                Console.WriteLine("variable {0} = {1}", variable.Key, variable.Value);
            return 0;
        }

        private static String Evaluate(ActionContext task, String value)
        {
            // %ds.Col% gives column Col of the first row when dataset ds has rows. Otherwise the
            // name part is looked up as a variable, so %x.y% yields variable x. A name found in
            // neither is left as written.
            return Regex.Replace(value, "%(\\w+)(\\.(\\w+))?%", m =>
                m.Groups[3].Success && task.Datasets.TryGetValue(m.Groups[1].Value, out var d) && d.Rows.Count > 0 ?
                    Convert.ToString(d[0, m.Groups[3].Value]) :
                task.Variables.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);
        }

        /// <summary>
        /// Sets each named property from its text; ObjectProperties takes "Name=Value" items
        /// (or Name&gt;=Value, Name&lt;=Value) separated by ';'.
        /// </summary>
        private static void Fill(object target, Dictionary<String, String> values)
        {
            foreach (var pair in values)
            {
                // The lookup is case-sensitive. Unknown or read-only names are skipped silently,
                // and text for a type not handled below is set as a string.
                var property = target.GetType().GetProperty(pair.Key);
                if (property == null || !property.CanWrite)
                    continue;
                Type type = property.PropertyType;
                object value = pair.Value;
                if (type.IsEnum)
                    value = Enum.Parse(type, pair.Value, true);
                else if (type == typeof(bool) || type == typeof(int))
                    value = Convert.ChangeType(pair.Value, type);
                else if (type == typeof(DateTimeCondition))
                    value = new DateTimeCondition { DateTimeExpression = pair.Value };
                else if (type == typeof(List<Property>))
                    value = pair.Value.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(ParseProperty).ToList();
                property.SetValue(target, value);
            }
        }

        private static Property ParseProperty(String item)
        {
            // "Start >= 2" gives Name Start, Operator GreaterThanOrEquals and Value "2". A plain
            // '=' gives an empty Operator. An item that does not match gives empty fields.
            var m = Regex.Match(item, "^(\\w+)\\s*(>=|<=|=)(.*)$");
            String op = m.Groups[2].Value == ">=" ? "GreaterThanOrEquals" : m.Groups[2].Value == "<=" ? "LessThanOrEquals" : String.Empty;
            return new Property { Name = m.Groups[1].Value, Operator = op, Value = m.Groups[3].Value.Trim() };
        }

        private static void Print(String name, DataSet dataset)
        {
            Console.WriteLine("dataset {0}: {1} row(s)", name, dataset.Rows.Count);
            foreach (object[] row in dataset.Rows)
            {
                for (int i = 0; i < row.Length; i++)
                {
                    // Line breaks are flattened, and text over 110 characters is cut to 110
                    // followed by "...".
                    String text = Convert.ToString(row[i]).Replace("\r", "").Replace("\n", " | ");
                    Console.WriteLine("  {0}: {1}", dataset.Columns[i], text.Length > 110 ? text.Substring(0, 110) + "..." : text);
                }
                Console.WriteLine();
            }
        }
    }
}
