using System;
using System.IO;
using System.Threading;
using AutoMate.Plugins;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Activities.Email;
using AutoMate.Plugins.Email.Binders.Email;
using AutoMate.Plugins.Email.Runtime;
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Types;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs steps through the plug-in entry in one task, as the host does, against the servers of
    /// servers/start (alice and bob, password secret).
    /// </summary>
    public class Steps
    {
        private readonly AmRuntime plugin = new EmailPluginRuntime();

        public ActionContext Task { get; } = new ActionContext();

        public static String Tag()
        {
            return "t" + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        public static String Folder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Tag())).FullName;
        }

        public void Run<TActivity>(object binder, String session = null) where TActivity : Activity
        {
            this.plugin.Execute(typeof(TActivity), new ExecuteArgs { Binder = binder, SessionName = session }, this.Task);
        }

        public ActivityException Fails<TActivity>(object binder, String session = null) where TActivity : Activity
        {
            return Assert.Throws<ActivityException>(() => this.Run<TActivity>(binder, session));
        }

        public DataSet Dataset(String name)
        {
            return this.Task.Datasets[name];
        }

        /// <summary>Alice's mailbox over IMAP (STARTTLS) or POP3, or the SMTP server.</summary>
        public static T Server<T>(T binder, String protocol) where T : EmailConnectionBinder
        {
            binder.RServer = "127.0.0.1";
            binder.Port = protocol == "IMAP" ? "1143" : protocol == "POP3" ? "1110" : "2525";
            binder.Security = protocol == "IMAP" ? Security.Explicit : Security.None;
            binder.IgnoreCertificate = true;
            binder.Username = protocol == "SMTP" ? null : "alice";
            binder.Password = protocol == "SMTP" ? null : "secret";
            return binder;
        }

        public void Send(String subject, String attach = null)
        {
            this.Run<SendMessageActivity>(Server(new SendMessageBinder
            {
                ConnectionType = ConnectionType.Host, ProtocolType = SendEmailProtocol.SMTP,
                RFrom = "Bob Builder <bob@localhost>", RTo = "alice@localhost", Subject = subject, Body = "Body of " + subject, Attach = attach
            }, "SMTP"));
        }

        /// <summary>
        /// The headers of alice's messages whose subject holds the text, read over its own
        /// connection until as many as expected have arrived (mail is delivered a moment later).
        /// </summary>
        public DataSet Headers(GetEmailProtocol protocol, String subject, int expected)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                this.Run<GetAllHeadersActivity>(Server(new GetAllHeadersBinder
                {
                    ConnectionType = ConnectionType.Host, ProtocolType = protocol, Subject = subject, ResultDataset = "headers"
                }, protocol.ToString()));
                if (this.Dataset("headers").Rows.Count >= expected || watch.Elapsed.TotalSeconds > 15)
                    return this.Dataset("headers");
                Thread.Sleep(200);
            }
        }
    }
}
