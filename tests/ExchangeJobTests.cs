/*
 * Runs the Exchange object steps (create, get, modify, move, delete) and the Email steps routed
 * over Exchange from start to finish, with each theory run once over EWS and once over WebDAV.
 * Mailbox fills in one mailbox's server, address and credentials. Session creates the session x on
 * first use and points a binder at it, while Properties parses the text form of property criteria.
 * Create and Get run a step through that session and read back the result variable or dataset.
 * Every object a test makes carries the instance's tag in its subject or surname, and Get queries
 * by that tag unless told otherwise.
 */
using System;
using System.IO;
using System.Linq;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Activities.Exchange;
using AutoMate.Plugins.Email.Binders.Exchange;
using AutoMate.Plugins.Email.Data;
using AutoMate.Plugins.Types;
using Xunit;
using Email = AutoMate.Plugins.Email.Activities.Email;
using EmailBinders = AutoMate.Plugins.Email.Binders.Email;

namespace Tests
{
    /// <summary>
    /// The Exchange jobs, and the Email jobs over Exchange, run through the plug-in entry against
    /// the Exchange server stand-in; each test runs over EWS and over WebDAV.
    /// </summary>
    public class ExchangeJobTests
    {
        /// <summary>
        /// A new instance per test gives each test its own Steps, and so its own sessions map,
        /// variables and datasets.
        /// </summary>
        private readonly Steps steps = new Steps();
        /// <summary>
        /// This is the default Query for Get and the text placed in every subject or surname the
        /// test writes, so searches only return objects from this test.
        /// </summary>
        private readonly String tag = Steps.Tag();

        /// <summary>Alice's mailbox on the stand-in over the protocol, as a session's settings.</summary>
        public static T Mailbox<T>(T binder, ExchangeProtocol protocol) where T : ExchangeConnectionBinder
        {
            binder.ProtocolType = protocol;
            binder.RServer = "127.0.0.1:8080";
            binder.REmailAddress = "alice@localhost";
            binder.Username = "alice";
            binder.Password = "secret";
            // HasMailBoxURL is set on every binder built here. ExchangeRuleTests shows that with
            // it switched off, an EWS contact's GivenName and Email1 values are not read back.
            binder.HasMailBoxURL = true;
            return binder;
        }

        /// <summary>
        /// The session x is created only when it is absent, so repeated Create and Get calls within
        /// one test share a single connection. It takes the protocol of the first call, and a
        /// theory run never changes protocol. Once EndSession removes x from Sessions, a later call
        /// would create it again.
        /// </summary>
        private T Session<T>(T binder, ExchangeProtocol protocol) where T : ExchangeServerBinder
        {
            if (!this.steps.Task.Sessions.ContainsKey("x"))
                this.steps.Run<CreateSessionActivity>(Mailbox(new CreateSessionBinder(), protocol), "x");
            binder.ConnectionType = ConnectionType.Session;
            binder.SessionName = "x";
            binder.ProtocolType = protocol;
            binder.HasMailBoxURL = true;
            return binder;
        }

        /// <summary>"Name=Value", "Name&gt;=Value" or "Name&lt;=Value" items, ';'-separated.</summary>
        public static System.Collections.Generic.List<Property> Properties(String text)
        {
            // Each ';'-separated item is split at its first operator. The name must be word
            // characters, so the greedy \w+ stops at '>' or '<' and >= or <= are tried before =.
            // For example, StartDate>=x gives name StartDate, value x and GreaterThanOrEquals,
            // while Organization=y=z gives value y=z and a null operator. An item without an
            // operator fails the match, and it becomes a Property with empty name and value. A
            // value cannot hold ';'.
            return text.Split(';').Select(p => System.Text.RegularExpressions.Regex.Match(p, "^(\\w+)(>=|<=|=)(.*)$")).Select(m => new Property
            {
                Name = m.Groups[1].Value, Value = m.Groups[3].Value,
                Operator = m.Groups[2].Value == ">=" ? "GreaterThanOrEquals" : m.Groups[2].Value == "<=" ? "LessThanOrEquals" : null
            }).ToList();
        }

        /// <summary>
        /// Runs CreateObject on the session and returns the new object's id, which the step stores
        /// in the task variable id.
        /// </summary>
        private String Create(ExchangeProtocol protocol, SlimExchangeObjectType type, String properties)
        {
            this.steps.Run<CreateObjectActivity>(this.Session(new CreateObjectBinder
            {
                ExchangeObjectType = type, ObjectProperties = Properties(properties), ResultVariable = "id"
            }, protocol));
            return this.steps.Task.Variables["id"];
        }

        /// <summary>
        /// When properties is null, no criteria are sent and the query alone selects. Every call
        /// writes the dataset named found, so callers read the result before the next Get.
        /// </summary>
        private DataSet Get(ExchangeProtocol protocol, ExchangeObjectType type, String properties, String query = null)
        {
            this.steps.Run<GetObjectsActivity>(this.Session(new GetObjectsBinder
            {
                ExchangeObjectType = type, ObjectProperties = properties == null ? new System.Collections.Generic.List<Property>() : Properties(properties), Query = query ?? this.tag, ResultDataset = "found"
            }, protocol));
            return this.steps.Dataset("found");
        }

        [Theory]
        [InlineData(ExchangeProtocol.WebServices)]
        [InlineData(ExchangeProtocol.WebDav)]
        public void CreateObject_ThenGetObjects_ByDateAndBody(ExchangeProtocol protocol)
        {
            // Two tagged appointments: the early one uses date-only values, while the late one has
            // a start in the current culture's "g" format and an end in ISO form, so both forms
            // have to parse.
            this.Create(protocol, SlimExchangeObjectType.Appointment, "Subject=" + this.tag + " early;Body=Agenda;Location=Room 1;StartDate=2027-01-10;EndDate=2027-01-11");
            String late = this.Create(protocol, SlimExchangeObjectType.Appointment, "Subject=" + this.tag + " late;Body=Budget plan;Location=Room 2;StartDate=" +
                new DateTime(2027, 2, 1, 9, 0, 0).ToString("g") + ";EndDate=2027-02-01T10:00:00");

            // The bound falls between the two start dates, so only the late appointment is on or
            // after it. Properties turns >= into GreaterThanOrEquals.
            DataSet found = this.Get(protocol, ExchangeObjectType.Appointment, "StartDate>=2027-01-15");
            Assert.Equal(1, found.Rows.Count);
            // The expected columns are in alphabetical order. They name the dates StartTime and
            // EndTime, not the StartDate and EndDate used when creating.
            Assert.Equal(new[] { "Body", "EndTime", "ID", "Location", "StartTime", "Subject" }, found.Columns);
            Assert.Equal(late, found[0, "ID"]);
            Assert.Equal("Budget plan", found[0, "Body"]);
            // StartTime comes back as text, and parsing it shows that the hour written in "g"
            // format survived the round trip.
            Assert.Equal(new DateTime(2027, 2, 1, 9, 0, 0), DateTime.Parse((String)found[0, "StartTime"]));
            // A lower-case body criterion finds the appointment whose Body starts with a capital,
            // so body matching ignores case.
            Assert.Equal("Room 1", this.Get(protocol, ExchangeObjectType.Appointment, "Body=agenda")[0, "Location"]);

            // Deleting by the tag alone removes both appointments, and a Get with no criteria then
            // finds none.
            this.steps.Run<DeleteObjectsActivity>(this.Session(new DeleteObjectsBinder { ExchangeObjectType = ExchangeObjectType.Appointment, Query = this.tag }, protocol));
            Assert.Equal(0, this.Get(protocol, ExchangeObjectType.Appointment, null).Rows.Count);
        }

        [Theory]
        [InlineData(ExchangeProtocol.WebServices)]
        [InlineData(ExchangeProtocol.WebDav)]
        public void ModifyObject_ChangesAContact(ExchangeProtocol protocol)
        {
            // The contact is created with six properties. The modify below changes Organization
            // and adds TelephoneNumber.
            String id = this.Create(protocol, SlimExchangeObjectType.Contact, "GivenName=Ann;Surname=" + this.tag + ";Organization=Acme;Email1=ann@acme.test;PostalCode=10001;Country=USA");

            this.steps.Run<ModifyObjectActivity>(this.Session(new ModifyObjectBinder
            {
                ObjectID = id, ExchangeObjectType = SlimExchangeObjectType.Contact, ObjectProperties = Properties("Organization=Globex;TelephoneNumber=555-0199")
            }, protocol));

            // The new organization value, searched in lower case, still finds the contact.
            DataSet found = this.Get(protocol, ExchangeObjectType.Contact, "Organization=globex");
            Assert.Equal(1, found.Rows.Count);
            // The row still holds every original value next to the two changed ones, so a modify
            // only touches the properties it names.
            Assert.Equal(new object[] { "555-0199", "Globex", "USA", "ann@acme.test", "Ann", id, this.tag, "10001" }, found.Rows[0]);
        }

        [Theory]
        [InlineData(ExchangeProtocol.WebServices)]
        [InlineData(ExchangeProtocol.WebDav)]
        public void MoveSingleObject_AndMoveObjects_IntoTheUsersOwnFolder(ExchangeProtocol protocol)
        {
            // The target folder is given as a path under Inbox for WebDAV and as a bare name for
            // EWS.
            String folder = protocol == ExchangeProtocol.WebDav ? "Inbox/Projects" : "Projects";
            // Two tagged messages are sent from the mailbox to itself with the Email send step
            // over the matching protocol, so they land where the move steps look.
            foreach (String subject in new[] { " one", " two" })
            {
                this.steps.Run<Email.SendMessageActivity>(new EmailBinders.SendMessageBinder
                {
                    ProtocolType = protocol == ExchangeProtocol.WebDav ? SendEmailProtocol.WebDav : SendEmailProtocol.WebServices,
                    RServer = "127.0.0.1:8080", Username = "alice", Password = "secret", RFrom = "alice@localhost", RTo = "alice@localhost", Subject = this.tag + subject
                });
            }

            // The first message's id comes from an email search on its full subject.
            String first = (String)this.Get(protocol, ExchangeObjectType.Email, "Subject=" + this.tag + " one")[0, "ID"];
            // One message is moved by id and the other by query, and a task is also moved by id,
            // so both move steps and a non-mail object are covered.
            this.steps.Run<MoveSingleObjectActivity>(this.Session(new MoveSingleObjectBinder { ObjectID = first, Folder = folder }, protocol));
            this.steps.Run<MoveObjectsActivity>(this.Session(new MoveObjectsBinder { ExchangeObjectType = ExchangeObjectType.Email, Query = this.tag + " two", Folder = folder, ResultDataset = "moved" }, protocol));
            String task = this.Create(protocol, SlimExchangeObjectType.Task, "Subject=" + this.tag + " task");
            this.steps.Run<MoveSingleObjectActivity>(this.Session(new MoveSingleObjectBinder { ObjectID = task, Folder = folder }, protocol));
            // No tagged email is left in the folder that session x searches.
            Assert.Equal(0, this.Get(protocol, ExchangeObjectType.Email, null).Rows.Count);

            // Built with Mailbox rather than Session, so this search does not use session x and
            // sets CurrentFolder to the target folder.
            this.steps.Run<GetObjectsActivity>(Mailbox(new GetObjectsBinder { CurrentFolder = folder, ExchangeObjectType = ExchangeObjectType.Email, Query = this.tag, ResultDataset = "there" }, protocol));
            DataSet there = this.steps.Dataset("there");
            // Both moved messages are found there, and the task is not, because only Email objects
            // are asked for. The second row's ID equals the one MoveObjects wrote into moved.
            Assert.Equal(2, there.Rows.Count);
            Assert.Equal(this.tag + " one", there[0, "Subject"]);
            Assert.Equal(this.steps.Dataset("moved")[0, "ID"], there[1, "ID"]);
        }

        [Theory]
        [InlineData(ExchangeProtocol.WebServices)]
        [InlineData(ExchangeProtocol.WebDav)]
        public void DeleteSingleObject_AndDeleteObjects(ExchangeProtocol protocol)
        {
            // Three tagged contacts are created: the first is deleted by id, the second by its
            // organization, and the third must remain.
            String ann = this.Create(protocol, SlimExchangeObjectType.Contact, "GivenName=Ann;Surname=" + this.tag + ";Organization=Other");
            this.Create(protocol, SlimExchangeObjectType.Contact, "GivenName=Ben;Surname=" + this.tag + ";Organization=Acme");
            this.Create(protocol, SlimExchangeObjectType.Contact, "GivenName=Cy;Surname=" + this.tag + ";Organization=Other");

            this.steps.Run<DeleteSingleObjectActivity>(this.Session(new DeleteSingleObjectBinder { ObjectID = ann }, protocol));
            // The organization criterion narrows the tag query, so only the second contact is
            // deleted, even though the third also carries the tag.
            this.steps.Run<DeleteObjectsActivity>(this.Session(new DeleteObjectsBinder
            {
                ExchangeObjectType = ExchangeObjectType.Contact, ObjectProperties = Properties("Organization=Acme"), Query = this.tag
            }, protocol));

            DataSet left = this.Get(protocol, ExchangeObjectType.Contact, null);
            // GivenName is reported in the column First.
            Assert.Equal("Cy", left[0, "First"]);
            Assert.Equal(1, left.Rows.Count);
            // Ending x removes it from the task's sessions, which the next assertion checks.
            this.steps.Run<EndSessionActivity>(null, "x");
            Assert.Empty(this.steps.Task.Sessions);
        }

        [Theory]
        [InlineData(ExchangeProtocol.WebServices)]
        [InlineData(ExchangeProtocol.WebDav)]
        public void EmailJobs_OverExchange(ExchangeProtocol protocol)
        {
            // Four folders: the attachment source, the save target for the Email step, the archive
            // target, and a subfolder named new that the test never creates, which the Exchange
            // step later saves into.
            String files = Steps.Folder(), saved = Steps.Folder(), archive = Steps.Folder(), fresh = Path.Combine(Steps.Folder(), "new");
            File.WriteAllText(Path.Combine(files, "report.txt"), "figures");
            // Used only for its RServer value, which every step below reuses.
            var server = Mailbox(new CreateSessionBinder(), protocol);
            // The first send connects to the host directly, goes to two recipients including the
            // mailbox itself, and carries the attachment.
            var send = new EmailBinders.SendMessageBinder
            {
                ConnectionType = ConnectionType.Host, ProtocolType = protocol == ExchangeProtocol.WebDav ? SendEmailProtocol.WebDav : SendEmailProtocol.WebServices,
                RServer = server.RServer, Username = "alice", Password = "secret", RFrom = "alice@localhost", RTo = "bob@localhost, alice@localhost",
                Subject = this.tag + " file", Body = "See the file.", Attach = Path.Combine(files, "report.txt")
            };
            this.steps.Run<Email.SendMessageActivity>(send);
            // An Email session over the Exchange protocol that matches this run.
            var session = new EmailBinders.CreateSessionBinder
            {
                ProtocolType = protocol == ExchangeProtocol.WebDav ? EmailProtocol.WebDav : EmailProtocol.WebServices,
                RServer = server.RServer, REmailAddress = "alice@localhost", Username = "alice", Password = "secret"
            };
            this.steps.Run<Email.CreateSessionActivity>(session, "mail");
            // The same send binder is switched to the session with a new subject and no
            // attachment, so exactly one tagged message in the mailbox has a file.
            send.ConnectionType = ConnectionType.Session;
            send.SessionName = "mail";
            send.Subject = this.tag + " note";
            send.Attach = null;
            this.steps.Run<Email.SendMessageActivity>(send);

            // HasAttachments True keeps only the first message, and SaveAttachments writes its
            // file into saved.
            this.steps.Run<Email.GetAllMessagesActivity>(new EmailBinders.GetAllMessagesBinder
            {
                ConnectionType = ConnectionType.Session, SessionName = "mail", Subject = this.tag, HasAttachments = BoolFilter.True,
                SaveAttachments = true, AttachDestination = saved, RResultDataset = "mail"
            });
            DataSet mail = this.steps.Dataset("mail");
            Assert.Equal(1, mail.Rows.Count);
            Assert.Equal("figures", File.ReadAllText(Path.Combine(saved, "report.txt")));
            // Both recipients come back as one comma-separated string.
            Assert.Equal("bob@localhost, alice@localhost", mail[0, "ToAddress"]);
            // This MessageID is what GetSingleMessage and DeleteSingleMessage take when
            // MessageMode is MessageID.
            String id = (String)mail[0, "MessageID"];

            this.steps.Run<Email.GetSingleMessageActivity>(new EmailBinders.GetSingleMessageBinder
            {
                ConnectionType = ConnectionType.Session, SessionName = "mail", MessageMode = MessageMode.MessageID, MessageID = id, RResultDataset = "one"
            });
            Assert.Equal(this.tag + " file", this.steps.Dataset("one")[0, "Subject"]);
            // After this delete, only the note message is left for the archive step.
            this.steps.Run<Email.DeleteSingleMessageActivity>(new EmailBinders.DeleteSingleMessageBinder
            {
                ConnectionType = ConnectionType.Session, SessionName = "mail", MessageMode = MessageMode.MessageID, MessageID = id
            });

            this.steps.Run<Email.ArchiveAllMessagesActivity>(new EmailBinders.ArchiveAllMessagesBinder
            {
                ConnectionType = ConnectionType.Session, SessionName = "mail", Subject = this.tag, Destination = archive, RResultDataset = "archived"
            });
            // The archive step names the file after the note's subject with an .eml extension
            // inside Destination.
            Assert.Equal(Path.Combine(archive, this.tag + " note.eml"), this.steps.Dataset("archived")[0, "File"]);
            // Deleting by the tag empties the mailbox of test messages, and the header listing
            // confirms it.
            this.steps.Run<Email.DeleteAllMessagesActivity>(new EmailBinders.DeleteAllMessagesBinder { ConnectionType = ConnectionType.Session, SessionName = "mail", Subject = this.tag });
            this.steps.Run<Email.GetAllHeadersActivity>(new EmailBinders.GetAllHeadersBinder { ConnectionType = ConnectionType.Session, SessionName = "mail", Subject = this.tag, ResultDataset = "left" });
            Assert.Equal(0, this.steps.Dataset("left").Rows.Count);
            this.steps.Run<Email.EndSessionActivity>(null, "mail");

            // Points the task's default mail settings at the same server with a second account, so
            // a UseAutoMateDefaults send needs no server fields on its binder.
            var defaults = this.steps.Task.DefaultSettings.Mail;
            defaults.Protocol = protocol == ExchangeProtocol.WebDav ? AutoMate.Plugins.Runtime.MailProtocol.WebDav : AutoMate.Plugins.Runtime.MailProtocol.WebServices;
            defaults.Hostname = server.RServer;
            defaults.EmailAddress = "bob@localhost";
            defaults.Username = "bob";
            defaults.Password = "secret";
            this.steps.Run<Email.SendMessageActivity>(new EmailBinders.SendMessageBinder
            {
                ConnectionType = ConnectionType.UseAutoMateDefaults, RFrom = "bob@localhost", RTo = "alice@localhost", Subject = this.tag + " defaults",
                Attach = Path.Combine(files, "report.txt")
            });
            // The message is read back through session x, which belongs to the recipient mailbox.
            // The From criterion selects the message sent with the defaults, and its attachment is
            // saved into the uncreated folder.
            this.steps.Run<GetObjectsActivity>(this.Session(new GetObjectsBinder
            {
                ExchangeObjectType = ExchangeObjectType.Email, ObjectProperties = Properties("From=bob@localhost"), Query = this.tag, ResultDataset = "emails",
                SaveAttachments = true, AttachDestination = fresh
            }, protocol));
            Assert.Equal(this.tag + " defaults", this.steps.Dataset("emails")[0, "Subject"]);
            Assert.Equal("figures", File.ReadAllText(Path.Combine(fresh, "report.txt")));
            // Tagged emails are deleted through x, and a criteria-free Get confirms that none
            // remain.
            this.steps.Run<DeleteObjectsActivity>(this.Session(new DeleteObjectsBinder { ExchangeObjectType = ExchangeObjectType.Email, Query = this.tag }, protocol));
            Assert.Equal(0, this.Get(protocol, ExchangeObjectType.Email, null).Rows.Count);
        }
    }
}
