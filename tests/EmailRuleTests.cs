/*
 * Tests the Email plug-in's rules against the servers that Steps.Server points a binder at. It
 * covers the message filter a step builds from its binder, the error codes for login, connection,
 * certificate and missing-message failures, and the checks a send makes on attachments, body files
 * and default settings. It also covers sessions whose protocol cannot serve a step, and when a
 * client certificate file matters. Failures are read through Steps.Fails, which hands back the
 * raised error so its Code and Message can be compared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Activities.Email;
using AutoMate.Plugins.Email.Binders.Email;
using AutoMate.Plugins.Email.Datasets;
using AutoMate.Plugins.Email.Filters;
using AutoMate.Plugins.Email.Runtime.Activities.Email;
using AutoMate.Plugins.Runtime;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rules the Email jobs rest on: the filter a step builds, the error mapping, the checks of
    /// the message to send, sessions that cannot serve a step, and the certificate file.
    /// </summary>
    public class EmailRuleTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so each test works with its own
        /// Steps object.
        /// </summary>
        private readonly Steps steps = new Steps();

        /// <summary>Builds a step's filter the way the steps do.</summary>
        private class FilterStep : EmailRuntime
        {
            /// <summary>
            /// Calls the inherited GetMessageFilter directly, so the filter is built from a binder
            /// exactly as a step would build it, without running a step or opening a connection.
            /// </summary>
            public MessageFilter Build(IFilterBinder binder)
            {
                return this.GetMessageFilter(binder);
            }

            /// <summary>
            /// Left empty: the tests only call Build, so the step body is never executed.
            /// </summary>
            protected override void ExecuteStep(ExecuteArgs args)
            {
            }
        }

        /// <summary>
        /// Each row holds a message, a binder and whether the built filter should accept the
        /// message. Every row uses the same message, so the rows differ only in their criteria. The
        /// blank binder shows that no criteria means a match.
        /// </summary>
        public static IEnumerable<object[]> Filters()
        {
            var message = new MessageDataset
            {
                Address = "Bob Builder <bob@localhost>", FromAddress = "bob@localhost", ToAddress = "alice@localhost",
                CcAddress = "carol@localhost", Subject = "Quarterly Report", Body = "see the figures", BodyHtml = String.Empty,
                Attachments = "report.txt", DateReceived = new DateTime(2026, 6, 1)
            };
            yield return new object[] { message, new FilterBinder(), true };
            // BUILDER appears only in the display-name part of Address, and FIGURES only in lower
            // case in Body, so a pass shows that text criteria ignore case and match part of a
            // field.
            yield return new object[] { message, new FilterBinder { From = "BUILDER", To = "alice", Subject = "report", Body = "FIGURES", Cc = "carol" }, true };
            yield return new object[] { message, new FilterBinder { Subject = "minutes" }, false };
            // Attachments lists one file, so a criterion that demands no attachments rejects the
            // message.
            yield return new object[] { message, new FilterBinder { HasAttachments = BoolFilter.False }, false };
            yield return new object[] { message, new FilterBinder { HasAttachments = BoolFilter.True, HasRead = BoolFilter.False }, true };
            // This is the opposite read criterion to the row above, and it must now reject the
            // same message.
            yield return new object[] { message, new FilterBinder { HasRead = BoolFilter.True }, false };
            // The cut-off is the day before DateReceived, so the message is newer than it and
            // passes.
            yield return new object[] { message, new FilterBinder { HasIfNewerThan = true, IfNewerThan = { DateTimeExpression = "2026-05-31" } }, true };
            // Same cut-off with older-than: a message received after it fails.
            yield return new object[] { message, new FilterBinder { HasIfOlderThan = true, IfOlderThan = { DateTimeExpression = "2026-05-31" } }, false };
        }

        [Theory]
        [MemberData(nameof(Filters))]
        public void MessageFilter_BuiltFromTheStep_TestsEachCriterion(MessageDataset message, FilterBinder binder, bool passes)
        {
            Assert.Equal(passes, new FilterStep().Build(binder).IsMatch(message, false));
        }

        [Fact]
        public void EmailException_MapsServerFailuresToErrorCodes()
        {
            // A wrong password on a direct IMAP connection has to come back as CouldNotLogOnUser,
            // not as a general failure.
            var wrongPassword = Steps.Server(new GetAllHeadersBinder { ConnectionType = ConnectionType.Host, ProtocolType = GetEmailProtocol.IMAP, ResultDataset = "h" }, "IMAP");
            wrongPassword.Password = "wrong";
            Assert.Equal(EmailErrors.CouldNotLogOnUser, this.steps.Fails<GetAllHeadersActivity>(wrongPassword).Code);

            // One POP3 binder is reused for two failures: the test expects a refused connection on
            // port 1, then HostNotFound once the host is a name under the reserved .invalid
            // domain, which never resolves.
            var refused = Steps.Server(new GetAllHeadersBinder { ConnectionType = ConnectionType.Host, ProtocolType = GetEmailProtocol.POP3, ResultDataset = "h" }, "POP3");
            refused.Port = "1";
            Assert.Equal(EmailErrors.ConnectionRefused, this.steps.Fails<GetAllHeadersActivity>(refused).Code);
            refused.RServer = "no-such-host.invalid";
            Assert.Equal(EmailErrors.HostNotFound, this.steps.Fails<GetAllHeadersActivity>(refused).Code);

            // Implicit security with certificate checking switched on must fail as
            // CertificationError. The failed create must also leave no entry in Sessions.
            var untrusted = Steps.Server(new CreateSessionBinder { ProtocolType = EmailProtocol.IMAP }, "IMAP");
            untrusted.Security = Security.Implicit;
            untrusted.Port = "1993";
            untrusted.IgnoreCertificate = false;
            Assert.Equal(EmailErrors.CertificationError, this.steps.Fails<CreateSessionActivity>(untrusted, "s").Code);
            Assert.Empty(this.steps.Task.Sessions);

            // A message number far beyond what the mailbox holds maps to MessageDoesNotExist.
            var missing = Steps.Server(new GetSingleMessageBinder { ConnectionType = ConnectionType.Host, ProtocolType = GetEmailProtocol.POP3, MessageID = "100000", RResultDataset = "m" }, "POP3");
            Assert.Equal(EmailErrors.MessageDoesNotExist, this.steps.Fails<GetSingleMessageActivity>(missing).Code);

            // Setting a user name makes the send try to log on. The server rejects that, and the
            // result is the general EmailFailed code with the server's reason kept in the message
            // text.
            var noAuth = Steps.Server(new SendMessageBinder { ConnectionType = ConnectionType.Host, RFrom = "bob@localhost", RTo = "alice@localhost" }, "SMTP");
            noAuth.Username = "bob";
            var failed = this.steps.Fails<SendMessageActivity>(noAuth);
            Assert.Equal(EmailErrors.EmailFailed, failed.Code);
            Assert.Contains("does not support authentication", failed.Message);
        }

        [Fact]
        public void SendMessage_ChecksFilesAndDefaultsBeforeSending()
        {
            // All paths sit under the folder from Steps.Folder. The test expects missing.txt, any
            // .pdf and body.txt to be absent until it writes body.txt itself.
            String folder = Steps.Folder();
            var binder = Steps.Server(new SendMessageBinder { ConnectionType = ConnectionType.Host, RFrom = "bob@localhost", RTo = "alice@localhost" }, "SMTP");

            // A single named attachment that does not exist gives FileNotExist, and the message
            // carries the file name.
            binder.Attach = Path.Combine(folder, "missing.txt");
            var missing = this.steps.Fails<SendMessageActivity>(binder);
            Assert.Equal(EmailErrors.FileNotExist, missing.Code);
            Assert.Contains("missing.txt", missing.Message);

            // A wildcard pattern is expanded instead of checked as one file, so finding no match
            // gives AttachmentsNotFound rather than FileNotExist.
            binder.Attach = Path.Combine(folder, "*.pdf");
            Assert.Equal(EmailErrors.AttachmentsNotFound, this.steps.Fails<SendMessageActivity>(binder).Code);

            // The attachment is cleared so that only the body file can fail. UseBodyFile makes the
            // send read BodyFile, which does not exist yet.
            binder.Attach = null;
            binder.UseBodyFile = true;
            binder.BodyFile = Path.Combine(folder, "body.txt");
            Assert.Equal(EmailErrors.FileNotExist, this.steps.Fails<SendMessageActivity>(binder).Code);

            // The unique tag becomes the subject so that the later header check and fetch pick out
            // only this message.
            String tag = Steps.Tag();
            File.WriteAllText(binder.BodyFile, "Text of the body file");
            binder.Subject = tag;
            this.steps.Run<SendMessageActivity>(binder);
            this.steps.Headers(GetEmailProtocol.IMAP, tag, 1);
            // The message is fetched back over IMAP by its tag, to read the body that the SMTP
            // send took from the file.
            this.steps.Run<GetAllMessagesActivity>(Steps.Server(new GetAllMessagesBinder { ConnectionType = ConnectionType.Host, ProtocolType = GetEmailProtocol.IMAP, Subject = tag, RemoveMessage = true, RResultDataset = "m" }, "IMAP"));
            // Trim means only whitespace around the body may differ from the text written to the
            // file.
            Assert.Equal("Text of the body file", ((String)this.steps.Dataset("m")[0, "Body"]).Trim());

            // With UseAutoMateDefaults the host comes from the task's default mail settings. A
            // host name of a single space counts as no server and gives MailServerNotFound.
            var defaults = new SendMessageBinder { ConnectionType = ConnectionType.UseAutoMateDefaults, RFrom = "bob@localhost", RTo = "alice@localhost" };
            this.steps.Task.DefaultSettings.Mail.Hostname = " ";
            Assert.Equal(EmailErrors.MailServerNotFound, this.steps.Fails<SendMessageActivity>(defaults).Code);
        }

        [Fact]
        public void Sessions_ThatCannotServeTheStep_Fail()
        {
            // Two sessions are created under the names that the steps below pass as SessionName.
            this.steps.Run<CreateSessionActivity>(Steps.Server(new CreateSessionBinder { ProtocolType = EmailProtocol.SMTP }, "SMTP"), "smtp");
            this.steps.Run<CreateSessionActivity>(Steps.Server(new CreateSessionBinder { ProtocolType = EmailProtocol.POP3 }, "POP3"), "pop3");

            // A read step pointed at the SMTP session fails as SessionNotValid. A send step on the
            // POP3 session fails instead as ErrorConnectingToEmail, so the two mismatches map to
            // different codes.
            var read = new GetAllHeadersBinder { ConnectionType = ConnectionType.Session, SessionName = "smtp", ResultDataset = "h" };
            Assert.Equal(EmailErrors.SessionNotValid, this.steps.Fails<GetAllHeadersActivity>(read).Code);
            var send = new SendMessageBinder { ConnectionType = ConnectionType.Session, SessionName = "pop3", RFrom = "bob@localhost", RTo = "alice@localhost" };
            Assert.Equal(EmailErrors.ErrorConnectingToEmail, this.steps.Fails<SendMessageActivity>(send).Code);
        }

        [Fact]
        public void CertificateFile_IsCheckedOnlyWithSecurity()
        {
            // The .pfx path is never created.
            String missing = Path.Combine(Steps.Folder(), "client.pfx");
            // The same missing certificate fails the IMAP session with FileNotExist and the full
            // path in the message, but the POP3 session ignores it, so the file is only checked
            // under some server settings.
            var secured = Steps.Server(new CreateSessionBinder { ProtocolType = EmailProtocol.IMAP, Certificate = missing }, "IMAP");
            var failure = this.steps.Fails<CreateSessionActivity>(secured, "s");
            Assert.Equal(EmailErrors.FileNotExist, failure.Code);
            Assert.Contains(missing, failure.Message);

            var plain = Steps.Server(new CreateSessionBinder { ProtocolType = EmailProtocol.POP3, Certificate = missing }, "POP3");
            // The POP3 session is created despite the missing file and then ended by name.
            this.steps.Run<CreateSessionActivity>(plain, "s");
            this.steps.Run<EndSessionActivity>(null, "s");
        }
    }
}
