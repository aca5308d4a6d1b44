/*
 * Runs the Email plug-in's activities end to end through the Steps helper and checks the datasets
 * the steps leave in the task. Each test tags the subjects of the mail it sends with Steps.Tag()
 * and filters every later step and header listing by that tag, so other mail in the mailbox does
 * not disturb the counts. Steps reach the server either as a host connection, whose settings
 * Steps.Server fills in for the named protocol, or through a session opened by
 * CreateSessionActivity and named by its binder. Each test ends with a step that deletes or
 * removes the messages it sent, so later counts by tag stay exact.
 */
using System;
using System.IO;
using System.Linq;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Activities.Email;
using AutoMate.Plugins.Email.Binders.Email;
using AutoMate.Plugins.Types;
using MailKit;
using MailKit.Search;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Email jobs over SMTP, IMAP and POP3, run through the plug-in entry against Dovecot and
    /// OpenSMTPD.
    /// </summary>
    public class EmailJobTests
    {
        /// <summary>
        /// xUnit builds the class anew for each test, so every test gets its own Steps and task,
        /// and sessions and datasets don't carry over from one test to another.
        /// </summary>
        private readonly Steps steps = new Steps();

        /// <summary>
        /// Turns a Message-ID into the 1-based message number that MessageMode.MessageNumber takes.
        /// It lists every header in the session's mailbox into the "all" dataset and adds one to
        /// the index of the first row with that ID: a match in row 2 gives number 3. First throws
        /// when no row matches.
        /// </summary>
        private int Number(String session, String messageId)
        {
            this.steps.Run<GetAllHeadersActivity>(new GetAllHeadersBinder { ConnectionType = ConnectionType.Session, SessionName = session, ResultDataset = "all" });
            DataSet all = this.steps.Dataset("all");
            return Enumerable.Range(0, all.Rows.Count).First(i => (String)all[i, "MessageID"] == messageId) + 1;
        }

        [Fact]
        public void SendMessage_WildcardAttachments_GetAllMessagesSavesThem()
        {
            // The attachments and the save target come from two separate Steps.Folder() calls, so
            // saved copies never land beside the source files.
            String tag = Steps.Tag(), files = Steps.Folder(), saved = Path.Combine(Steps.Folder(), "saved");
            File.WriteAllText(Path.Combine(files, "a.txt"), "first");
            File.WriteAllText(Path.Combine(files, "b.txt"), "second");
            // The wildcard path should attach both .txt files; the Headers call, given the one
            // message expected, precedes the read.
            this.steps.Send(tag, Path.Combine(files, "*.txt"));
            this.steps.Headers(GetEmailProtocol.IMAP, tag, 1);

            // Filters on the tag as subject and takes the message off the server after reading it,
            // which the final zero count confirms.
            this.steps.Run<GetAllMessagesActivity>(Steps.Server(new GetAllMessagesBinder
            {
                ConnectionType = ConnectionType.Host, ProtocolType = GetEmailProtocol.IMAP, Subject = tag, RemoveMessage = true,
                SaveAttachments = true, AttachDestination = saved, RResultDataset = "mail"
            }, "IMAP"));

            DataSet mail = this.steps.Dataset("mail");
            Assert.Equal(1, mail.Rows.Count);
            // The sender appears twice: FromAddress holds the bare address, and Address keeps the
            // display name of the sent message.
            Assert.Equal("bob@localhost", mail[0, "FromAddress"]);
            Assert.Equal("Bob Builder <bob@localhost>", mail[0, "Address"]);
            Assert.Equal("alice@localhost", mail[0, "ToAddress"]);
            Assert.Equal("Body of " + tag, ((String)mail[0, "Body"]).Trim());
            // Attachments joins the saved paths with ';'; the names are sorted because the order
            // in which the step writes them is not asserted.
            String[] paths = ((String)mail[0, "Attachments"]).Split(';');
            Assert.Equal(new[] { "a.txt", "b.txt" }, paths.Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("second", File.ReadAllText(paths.Single(p => p.EndsWith("b.txt"))));
            Assert.Equal(0, this.steps.Headers(GetEmailProtocol.IMAP, tag, 0).Rows.Count);
        }

        [Fact]
        public void SendMessage_ThroughSessionAndDefaults_GetAllHeadersOverPop3()
        {
            String tag = Steps.Tag();
            // Opens an SMTP session named "smtp"; the send below names that session instead of a
            // host.
            this.steps.Run<CreateSessionActivity>(Steps.Server(new CreateSessionBinder { ProtocolType = EmailProtocol.SMTP }, "SMTP"), "smtp");
            this.steps.Run<SendMessageActivity>(new SendMessageBinder
            {
                ConnectionType = ConnectionType.Session, SessionName = "smtp", RFrom = "bob@localhost", RTo = "alice@localhost",
                Subject = tag + " session", Body = "<p>html</p>", IsHTML = true
            });
            // EndSession takes no binder and closes the session by its name; the next assertion
            // checks that it left the task's session table.
            this.steps.Run<EndSessionActivity>(null, "smtp");
            Assert.Empty(this.steps.Task.Sessions);

            // With UseAutoMateDefaults the send has no server of its own, so the task's default
            // mail settings are pointed at the local SMTP port 2525 first.
            this.steps.Task.DefaultSettings.Mail.Hostname = "127.0.0.1";
            this.steps.Task.DefaultSettings.Mail.Port = 2525;
            this.steps.Run<SendMessageActivity>(new SendMessageBinder
            {
                ConnectionType = ConnectionType.UseAutoMateDefaults, RFrom = "carol@localhost", RTo = "alice@localhost", Subject = tag + " defaults"
            });

            // Two messages carry the tag, one from each send; the subjects are sorted because
            // their order in the listing is not asserted.
            DataSet headers = this.steps.Headers(GetEmailProtocol.POP3, tag, 2);
            Assert.Equal(new[] { tag + " defaults", tag + " session" }, Enumerable.Range(0, 2).Select(i => (String)headers[i, "Subject"]).OrderBy(s => s));
            Assert.All(Enumerable.Range(0, 2), i => Assert.Contains("Subject: " + tag, (String)headers[i, "Headers"]));
            // A header listing leaves BodyHtml empty, even for the message sent with IsHTML.
            Assert.All(Enumerable.Range(0, 2), i => Assert.Equal(String.Empty, headers[i, "BodyHtml"]));
            this.steps.Run<DeleteAllMessagesActivity>(Steps.Server(new DeleteAllMessagesBinder { ConnectionType = ConnectionType.Host, ProtocolType = GetEmailProtocol.POP3, Subject = tag }, "POP3"));
        }

        [Fact]
        public void GetSingleMessage_ByNumberAndById_OverImapSession()
        {
            String tag = Steps.Tag();
            this.steps.Send(tag);
            // The Message-ID read over IMAP lets the same message be fetched both by number and by
            // ID.
            String id = (String)this.steps.Headers(GetEmailProtocol.IMAP, tag, 1)[0, "MessageID"];
            this.steps.Run<CreateSessionActivity>(Steps.Server(new CreateSessionBinder { ProtocolType = EmailProtocol.IMAP }, "IMAP"), "imap");

            // Number runs on the same "imap" session, so the number it returns comes from that
            // session's view of the mailbox.
            this.steps.Run<GetSingleMessageActivity>(new GetSingleMessageBinder
            {
                ConnectionType = ConnectionType.Session, SessionName = "imap", MessageMode = MessageMode.MessageNumber,
                MessageID = this.Number("imap", id).ToString(), RResultDataset = "byNumber"
            });
            // Fetching by ID also removes the message, which the later zero count checks; the
            // session stays open until EndSession at the end.
            this.steps.Run<GetSingleMessageActivity>(new GetSingleMessageBinder
            {
                ConnectionType = ConnectionType.Session, SessionName = "imap", MessageMode = MessageMode.MessageID, MessageID = id, RemoveMessage = true, RResultDataset = "byId"
            });

            Assert.Equal(tag, this.steps.Dataset("byNumber")[0, "Subject"]);
            Assert.Equal(id, this.steps.Dataset("byId")[0, "MessageID"]);
            Assert.Equal(0, this.steps.Headers(GetEmailProtocol.IMAP, tag, 0).Rows.Count);
            this.steps.Run<EndSessionActivity>(null, "imap");
        }

        [Fact]
        public void DeleteSingleMessage_ByIdOverPop3_ByNumberOverImap()
        {
            String tag = Steps.Tag();
            this.steps.Send(tag + " a");
            this.steps.Send(tag + " b");
            // Both tagged messages are listed; the ID of the first row is then deleted over POP3
            // by Message-ID, and the remaining one is deleted over IMAP by number.
            DataSet sent = this.steps.Headers(GetEmailProtocol.POP3, tag, 2);
            String popId = (String)sent[0, "MessageID"];

            this.steps.Run<DeleteSingleMessageActivity>(Steps.Server(new DeleteSingleMessageBinder
            {
                ConnectionType = ConnectionType.Host, ProtocolType = GetEmailProtocol.POP3, MessageMode = MessageMode.MessageID, MessageID = popId
            }, "POP3"));
            // After the POP3 delete exactly one tagged message is left, and its IMAP Message-ID
            // feeds Number below.
            String imapId = (String)this.steps.Headers(GetEmailProtocol.IMAP, tag, 1)[0, "MessageID"];
            Assert.Equal(1, this.steps.Headers(GetEmailProtocol.IMAP, tag, 1).Rows.Count);

            this.steps.Run<CreateSessionActivity>(Steps.Server(new CreateSessionBinder { ProtocolType = EmailProtocol.IMAP }, "IMAP"), "imap");
            this.steps.Run<DeleteSingleMessageActivity>(new DeleteSingleMessageBinder
            {
                ConnectionType = ConnectionType.Session, SessionName = "imap", MessageMode = MessageMode.MessageNumber, MessageID = this.Number("imap", imapId).ToString()
            });
            Assert.Equal(0, this.steps.Headers(GetEmailProtocol.IMAP, tag, 0).Rows.Count);
        }

        [Fact]
        public void DeleteAllMessages_RemovesOnlyTheFilteredMessages()
        {
            String tag = Steps.Tag();
            this.steps.Send(tag + " keep");
            this.steps.Send(tag + " drop");
            this.steps.Headers(GetEmailProtocol.IMAP, tag, 2);
            using (var other = new MailKit.Net.Imap.ImapClient())
            {
                // Another client marks "keep" deleted without expunging it; the step leaves it be.
                other.Connect("127.0.0.1", 1143, MailKit.Security.SecureSocketOptions.None);
                other.Authenticate("alice", "secret");
                other.Inbox.Open(FolderAccess.ReadWrite);
                // The last argument asks MailKit to set the flag silently, without the server
                // echoing the new flags.
                other.Inbox.AddFlags(other.Inbox.Search(SearchQuery.SubjectContains(tag + " keep")), MessageFlags.Deleted, true);
            }

            // "DROP" is upper case while the sent subject is lower case, so the filter has to
            // match regardless of case. Only "drop" may go; "keep" must survive although it
            // already carries the Deleted flag.
            this.steps.Run<DeleteAllMessagesActivity>(Steps.Server(new DeleteAllMessagesBinder
            {
                ConnectionType = ConnectionType.Host, ProtocolType = GetEmailProtocol.IMAP, Subject = tag + " DROP"
            }, "IMAP"));

            DataSet left = this.steps.Headers(GetEmailProtocol.IMAP, tag, 1);
            Assert.Equal(1, left.Rows.Count);
            Assert.Equal(tag + " keep", left[0, "Subject"]);
            // Deletes "keep" by the bare tag so the mailbox is left without this test's mail.
            this.steps.Run<DeleteAllMessagesActivity>(Steps.Server(new DeleteAllMessagesBinder { ConnectionType = ConnectionType.Host, ProtocolType = GetEmailProtocol.IMAP, Subject = tag }, "IMAP"));
        }

        [Fact]
        public void ArchiveAllMessages_WritesEmlFiles_OverwriteThenIncrement()
        {
            String tag = Steps.Tag(), folder = Path.Combine(Steps.Folder(), "archive");
            this.steps.Send(tag);
            this.steps.Headers(GetEmailProtocol.POP3, tag, 1);
            // One binder serves all three runs. The first two use the default save mode, under
            // which the second run rewrites the first run's "<tag>.eml", as the single file name
            // and the final count of two files show.
            var binder = Steps.Server(new ArchiveAllMessagesBinder
            {
                ConnectionType = ConnectionType.Host, ProtocolType = GetEmailProtocol.POP3, Subject = tag, Destination = folder, RResultDataset = "archived"
            }, "POP3");

            this.steps.Run<ArchiveAllMessagesActivity>(binder);
            this.steps.Run<ArchiveAllMessagesActivity>(binder);
            Assert.Equal(Path.Combine(folder, tag + ".eml"), this.steps.Dataset("archived")[0, "File"]);
            // "<tag>.eml" already exists, so Increment writes "<tag> (2).eml" beside it instead of
            // replacing it.
            binder.SaveMode = SaveMode.Increment;
            // Only this third run removes the message; the first two runs leave it on the server,
            // and the last assertion finds none left.
            binder.RemoveMessage = true;
            this.steps.Run<ArchiveAllMessagesActivity>(binder);

            Assert.Equal(Path.Combine(folder, tag + " (2).eml"), this.steps.Dataset("archived")[0, "File"]);
            Assert.Equal(2, Directory.GetFiles(folder).Length);
            Assert.Contains("Subject: " + tag, File.ReadAllText(Path.Combine(folder, tag + " (2).eml")));
            Assert.Equal(0, this.steps.Headers(GetEmailProtocol.POP3, tag, 0).Rows.Count);
        }
    }
}
