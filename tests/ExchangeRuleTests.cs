/*
 * Checks the rules under the Exchange steps, mostly with steps that connect straight to the
 * mailbox host instead of through a session. It covers renaming that depends on HasMailBoxURL,
 * exact-value task date criteria, recurrence ranges that keep overlapping appointments, a search
 * that finds nothing, error codes that differ by protocol, and session creation through auto
 * discovery. Own, Get and Create build their binders with ExchangeJobTests.Mailbox and
 * ExchangeJobTests.Properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Activities.Exchange;
using AutoMate.Plugins.Email.Binders.Exchange;
using AutoMate.Plugins.Email.Data;
using AutoMate.Plugins.Types;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rules the Exchange jobs rest on: the property renames and operators, recurrence
    /// ranges, the no-objects path, the error mapping and auto discovery.
    /// </summary>
    public class ExchangeRuleTests
    {
        private readonly Steps steps = new Steps();
        private readonly String tag = Steps.Tag();

        /// <summary>
        /// A host connection rather than a session, so each step logs on by itself and leaves
        /// nothing in Sessions.
        /// </summary>
        private T Own<T>(T binder, ExchangeProtocol protocol) where T : ExchangeServerBinder
        {
            binder.ConnectionType = ConnectionType.Host;
            return ExchangeJobTests.Mailbox(binder, protocol);
        }

        /// <summary>
        /// An optional preset binder lets a caller supply fields such as a recurrence range. Type,
        /// criteria, query and result name are always overwritten.
        /// </summary>
        private DataSet Get(ExchangeProtocol protocol, ExchangeObjectType type, String properties, String query = null, GetObjectsBinder binder = null)
        {
            binder = binder ?? new GetObjectsBinder();
            binder.ExchangeObjectType = type;
            binder.ObjectProperties = properties == null ? new List<Property>() : ExchangeJobTests.Properties(properties);
            binder.Query = query ?? this.tag;
            binder.ResultDataset = "found";
            this.steps.Run<GetObjectsActivity>(this.Own(binder, protocol));
            return this.steps.Dataset("found");
        }

        /// <summary>
        /// hasMailBoxUrl replaces the true that Mailbox sets, so a test can create without it.
        /// </summary>
        private void Create(ExchangeProtocol protocol, SlimExchangeObjectType type, String properties, bool hasMailBoxUrl = true)
        {
            var binder = this.Own(new CreateObjectBinder { ExchangeObjectType = type, ObjectProperties = ExchangeJobTests.Properties(properties), ResultVariable = "id" }, protocol);
            binder.HasMailBoxURL = hasMailBoxUrl;
            this.steps.Run<CreateObjectActivity>(binder);
        }

        [Fact]
        public void WebServices_RenamesOnlyWithMailBoxUrl_AndSetsOperators()
        {
            // Created over EWS with HasMailBoxURL off, then read back with it on. First and Email
            // come back empty, so without the flag GivenName and Email1 are not stored under the
            // names the read uses.
            this.Create(ExchangeProtocol.WebServices, SlimExchangeObjectType.Contact, "GivenName=Ann;Surname=" + this.tag + ";Email1=ann@acme.test", false);
            String id = this.steps.Task.Variables["id"];
            // The query is an empty string instead of the tag, so only the ID criterion selects
            // the contact.
            DataSet contact = this.Get(ExchangeProtocol.WebServices, ExchangeObjectType.Contact, "ID=" + id, String.Empty);
            Assert.Equal(String.Empty, contact[0, "First"]);
            Assert.Equal(String.Empty, contact[0, "Email"]);

            // With plain =, CommonStart and CommonEnd are compared as exact values. The pair used
            // at creation finds the task, while an end one day earlier finds nothing.
            this.Create(ExchangeProtocol.WebServices, SlimExchangeObjectType.Task, "Subject=" + this.tag + ";CommonStart=2027-01-10;CommonEnd=2027-01-12");
            Assert.Equal(1, this.Get(ExchangeProtocol.WebServices, ExchangeObjectType.Task, "CommonStart=2027-01-10;CommonEnd=2027-01-12").Rows.Count);
            Assert.Equal(0, this.Get(ExchangeProtocol.WebServices, ExchangeObjectType.Task, "CommonEnd=2027-01-11").Rows.Count);
        }

        [Fact]
        public void RecurrenceRange_KeepsTheAppointmentsThatOverlapIt()
        {
            // The first appointment spans several days. The second starts after the range given
            // below, and the range begins inside the first one's span.
            this.Create(ExchangeProtocol.WebServices, SlimExchangeObjectType.Appointment, "Subject=" + this.tag + " Review;Location=Room 1;StartDate=2027-01-10T10:00:00;EndDate=2027-01-12T11:00:00");
            this.Create(ExchangeProtocol.WebServices, SlimExchangeObjectType.Appointment, "Subject=" + this.tag + " Budget;Location=Room 2;StartDate=2027-02-01T09:00:00;EndDate=2027-02-01T10:00:00");

            // Reoccurrences with StartDate and EndDate sets the range. Get keeps these preset
            // fields and only fills in the rest.
            var range = new GetObjectsBinder { Reoccurrences = true, StartDate = "2027-01-11", EndDate = "2027-01-20" };
            Assert.Equal("Room 1", this.Get(ExchangeProtocol.WebServices, ExchangeObjectType.Appointment, null, null, range)[0, "Location"]);
            // Exactly one row, so the appointment outside the range is dropped even though it
            // carries the tag.
            Assert.Equal(1, this.steps.Dataset("found").Rows.Count);
        }

        [Theory]
        [InlineData(ExchangeProtocol.WebServices)]
        [InlineData(ExchangeProtocol.WebDav)]
        public void NoObjectsFound_IsLoggedAndLeavesAnEmptyDataset(ExchangeProtocol protocol)
        {
            // No email carries the new tag yet, so the move finds nothing. The step completes,
            // logs exactly one line starting with NoMessagesCollected, and leaves an empty moved
            // dataset.
            this.steps.Run<MoveObjectsActivity>(this.Own(new MoveObjectsBinder { ExchangeObjectType = ExchangeObjectType.Email, Query = this.tag, Folder = "Drafts", ResultDataset = "moved" }, protocol));
            Assert.Equal(0, this.steps.Dataset("moved").Rows.Count);
            Assert.Equal(1, this.steps.Task.Log.Count(l => l.StartsWith("NoMessagesCollected")));
        }

        [Theory]
        [InlineData(ExchangeProtocol.WebServices)]
        [InlineData(ExchangeProtocol.WebDav)]
        public void GetExchangeException_MapsFailures(ExchangeProtocol protocol)
        {
            var session = ExchangeJobTests.Mailbox(new CreateSessionBinder(), protocol);
            session.Password = "wrong";
            // A wrong password maps to ErrorUnauthorizedAccess, and the failed create leaves no
            // session behind.
            var unauthorized = Assert.Throws<AutoMate.Plugins.Runtime.ActivityException>(() => this.steps.Run<CreateSessionActivity>(session, "x"));
            Assert.Equal(EmailErrors.ErrorUnauthorizedAccess, unauthorized.Code);
            Assert.Empty(this.steps.Task.Sessions);
            session.Password = "secret";
            // An address with no mailbox on the server maps to ErrorItemNotFound over WebDAV but
            // only to ErrorUnknownError over EWS.
            session.REmailAddress = "carol@localhost";
            var noMailbox = this.steps.Fails<CreateSessionActivity>(session, "x");
            Assert.Equal(protocol == ExchangeProtocol.WebDav ? EmailErrors.ErrorItemNotFound : EmailErrors.ErrorUnknownError, noMailbox.Code);
            session.REmailAddress = "alice@localhost";
            // A host under .invalid cannot resolve and gives ErrorUri for both protocols.
            session.RServer = "no-such-host.invalid";
            Assert.Equal(EmailErrors.ErrorUri, this.steps.Fails<CreateSessionActivity>(session, "x").Code);

            // An id that was never created, in each protocol's form: a full item URL for WebDAV
            // and a tag-based id text for EWS. Both give ErrorItemNotFound with the id in the
            // message.
            String missingId = protocol == ExchangeProtocol.WebDav ? "http://127.0.0.1:8080/exchange/alice@localhost/Contacts/" + this.tag + ".eml" : "AAMk" + this.tag;
            var modify = this.Own(new ModifyObjectBinder { ObjectID = missingId, ExchangeObjectType = SlimExchangeObjectType.Contact, ObjectProperties = ExchangeJobTests.Properties("Surname=" + this.tag) }, protocol);
            var missing = this.steps.Fails<ModifyObjectActivity>(modify);
            Assert.Equal(EmailErrors.ErrorItemNotFound, missing.Code);
            Assert.Contains(missingId, missing.Message);
            // An id containing a space maps to ErrorUri over WebDAV but still to ErrorItemNotFound
            // over EWS.
            modify.ObjectID = "AAMk 00";
            Assert.Equal(protocol == ExchangeProtocol.WebDav ? EmailErrors.ErrorUri : EmailErrors.ErrorItemNotFound, this.steps.Fails<ModifyObjectActivity>(modify).Code);

            // Moving an existing task into a folder named after the fresh tag, which has not been
            // created, gives ErrorUnknownError rather than a not-found code.
            this.Create(protocol, SlimExchangeObjectType.Task, "Subject=" + this.tag);
            var unknown = this.steps.Fails<MoveSingleObjectActivity>(this.Own(new MoveSingleObjectBinder { ObjectID = this.steps.Task.Variables["id"], Folder = "Archive " + this.tag }, protocol));
            Assert.Equal(EmailErrors.ErrorUnknownError, unknown.Code);
        }

        [Fact]
        public void AutoDiscovery_FindsTheEwsUrlForTheAddress()
        {
            // With AutoDiscover on and no server name, the session is still created, so the
            // endpoint is found from the mailbox address alone.
            var session = ExchangeJobTests.Mailbox(new CreateSessionBinder { AutoDiscover = true }, ExchangeProtocol.WebServices);
            session.RServer = null;
            this.steps.Run<CreateSessionActivity>(session, "auto");
            Assert.True(this.steps.Task.Sessions.ContainsKey("auto"));
        }
    }
}
