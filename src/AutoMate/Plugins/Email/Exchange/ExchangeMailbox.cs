/*
 * Maps the public find, move, delete, create and modify calls for appointments, contacts, tasks
 * and emails onto a few abstract primitives that a protocol subclass supplies. Every find reads
 * all objects of the kind as column dictionaries, filters them in memory, and copies the columns
 * into dataset properties by name. Emails are built from the base class's message calls instead of
 * ListObjects. Moves and deletes first run the same find with no options, then act on each
 * result's ID property. Create and modify turn the user's property names into columns through
 * ColumnName and dates into UTC ISO text before handing the dictionary over.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Constructs;
using AutoMate.Plugins.Email.Core;
using AutoMate.Plugins.Email.Data;
using AutoMate.Plugins.Email.Datasets;
using AutoMate.Utilities.v10;
using MimeKit;

namespace AutoMate.Plugins.Email.Exchange
{
    /// <summary>
    /// The object steps over any Exchange protocol: each client lists the objects of a kind as
    /// their column values, creates, updates, moves and deletes them; finding by properties and
    /// query, recurrence ranges and the email objects (read as messages) are here.
    /// </summary>
    public abstract class ExchangeMailbox : MailboxClient, IExchange
    {
        /// <summary>The columns that hold a date and time.</summary>
        protected static readonly String[] DateColumns = { "StartTime", "EndTime", "StartDate", "DueDate" };

        /// <summary>
        /// Keeps the server settings that subclasses read for URLs and folders.
        /// </summary>
        protected ExchangeMailbox(ExchangeServerConstruct server)
        {
            this.Server = server;
        }

        protected ExchangeServerConstruct Server { get; private set; }

        /// <summary>The HTTP client that Connect makes.</summary>
        protected HttpClient Client { get; set; }

        public abstract void Connect();

        public abstract void SendEmail(MessageConstruct message);

        /// <summary>The objects of a kind in its folder, each as its column values, ID included.</summary>
        protected abstract List<Dictionary<String, String>> ListObjects(ExchangeObjectType type);

        /// <summary>
        /// Receives columns named by ColumnName, with dates already converted by Values, and
        /// returns the new object's ID.
        /// </summary>
        protected abstract String CreateObject(ExchangeObjectType type, Dictionary<String, String> values);

        /// <summary>
        /// The values hold only the columns the caller named, so what happens to the other columns
        /// is up to the subclass.
        /// </summary>
        protected abstract void UpdateObject(String id, ExchangeObjectType type, Dictionary<String, String> values);

        /// <summary>Moves an item and returns its ID in the new folder.</summary>
        protected abstract String MoveObject(String id, String folder);

        /// <summary>The column a property name given by the user stands for.</summary>
        protected virtual String ColumnName(ExchangeObjectType type, String name)
        {
            // The base mapping is the identity, so users must type column names unless a subclass
            // maps its own.
            return name;
        }

        public List<AppointmentDataset> GetAppointments(List<Property> properties, String query, AttachmentOptionsConstruct options)
        {
            // The options matter here only for their recurrence range, which InRange applies to
            // objects with a StartTime column.
            return this.Find<AppointmentDataset>(ExchangeObjectType.Appointment, properties, query, options);
        }

        public List<ContactDataset> GetContacts(List<Property> properties, String query, AttachmentOptionsConstruct options)
        {
            return this.Find<ContactDataset>(ExchangeObjectType.Contact, properties, query, options);
        }

        public List<TaskDataset> GetTasks(List<Property> properties, String query, AttachmentOptionsConstruct options)
        {
            return this.Find<TaskDataset>(ExchangeObjectType.Task, properties, query, options);
        }

        public List<EmailDataset> GetEmails(List<Property> properties, String query, AttachmentOptionsConstruct options)
        {
            return this.Find<EmailDataset>(ExchangeObjectType.Email, properties, query, options);
        }

        public List<AppointmentDataset> MoveAppointments(List<Property> properties, String query, String folder)
        {
            // Finding runs without options, so no attachments are saved and no range applies; the
            // datasets returned carry the IDs from after the move.
            return this.Move(this.GetAppointments(properties, query, null), folder);
        }

        public List<ContactDataset> MoveContacts(List<Property> properties, String query, String folder)
        {
            return this.Move(this.GetContacts(properties, query, null), folder);
        }

        public List<TaskDataset> MoveTasks(List<Property> properties, String query, String folder)
        {
            return this.Move(this.GetTasks(properties, query, null), folder);
        }

        public List<EmailDataset> MoveEmails(List<Property> properties, String query, String folder)
        {
            return this.Move(this.GetEmails(properties, query, null), folder);
        }

        public void DeleteAppointments(List<Property> properties, String query, bool reOcurrence, String endDate)
        {
            // Only ReOcurrence and EndDate are set, so the range's start stays open and InRange
            // keeps every appointment that starts no later than endDate.
            var range = new AttachmentOptionsConstruct { ReOcurrenceConstruct = new ReOcurrenceConstruct { ReOcurrence = reOcurrence, EndDate = endDate } };
            this.Remove(this.GetAppointments(properties, query, range));
        }

        public void DeleteContacts(List<Property> properties, String query)
        {
            this.Remove(this.GetContacts(properties, query, null));
        }

        public void DeleteTasks(List<Property> properties, String query)
        {
            this.Remove(this.GetTasks(properties, query, null));
        }

        public void DeleteEmails(List<Property> properties, String query)
        {
            this.Remove(this.GetEmails(properties, query, null));
        }

        public String CreateAppointment(List<Property> properties)
        {
            return this.CreateObject(ExchangeObjectType.Appointment, this.Values(ExchangeObjectType.Appointment, properties));
        }

        public String CreateContact(List<Property> properties)
        {
            return this.CreateObject(ExchangeObjectType.Contact, this.Values(ExchangeObjectType.Contact, properties));
        }

        public String CreateTask(List<Property> properties)
        {
            return this.CreateObject(ExchangeObjectType.Task, this.Values(ExchangeObjectType.Task, properties));
        }

        public void ModifyAppointment(String id, List<Property> properties)
        {
            this.UpdateObject(id, ExchangeObjectType.Appointment, this.Values(ExchangeObjectType.Appointment, properties));
        }

        public void ModifyContact(String id, List<Property> properties)
        {
            this.UpdateObject(id, ExchangeObjectType.Contact, this.Values(ExchangeObjectType.Contact, properties));
        }

        public void ModifyTask(String id, List<Property> properties)
        {
            this.UpdateObject(id, ExchangeObjectType.Task, this.Values(ExchangeObjectType.Task, properties));
        }

        /// <summary>
        /// Deletes by ID straight away, without a find first.
        /// </summary>
        public void DeleteSingleObject(String id)
        {
            this.Delete(new[] { id });
        }

        public void MoveSingleObject(String id, String folder)
        {
            // The new ID that MoveObject returns is dropped.
            this.MoveObject(id, folder);
        }

        /// <summary>
        /// The objects of a kind that match every property and the query; the attachments of the
        /// emails found are saved as the options say, and appointments are kept to the
        /// recurrence range when one is asked.
        /// </summary>
        private List<T> Find<T>(ExchangeObjectType type, List<Property> properties, String query, AttachmentOptionsConstruct options) where T : new()
        {
            var found = new List<T>();
            // Emails come from MessageIds and GetMime, so ListObjects is never called with the
            // Email kind.
            foreach (Dictionary<String, String> values in type == ExchangeObjectType.Email ? this.Emails() : this.ListObjects(type))
            {
                if (!this.Matches(type, values, properties, query) || !InRange(values, options))
                    continue;
                // Each matching email's MIME is fetched again here, and the Attachments column is
                // replaced by whatever SaveAttachments returns.
                if (type == ExchangeObjectType.Email && options != null && options.SaveAttachment)
                    values["Attachments"] = MimeMapping.SaveAttachments(this.GetMime(values["ID"]), options);

                // Each public property of T gets the column of the same name (the dictionary's
                // comparer decides case), or an empty string when no such column exists.
                var item = new T();
                foreach (var column in typeof(T).GetProperties())
                    column.SetValue(item, values.TryGetValue(column.Name, out var value) ? value : String.Empty);
                found.Add(item);
            }
            return found;
        }

        private List<Dictionary<String, String>> Emails()
        {
            var emails = new List<Dictionary<String, String>>();
            foreach (String id in this.MessageIds())
            {
                MimeMessage mime = this.GetMime(id);
                // Received comes from the subclass; the "s" format below writes a sortable date
                // and time with no zone, which Compare can parse back as a date.
                MessageDataset message = MimeMapping.ToDataset(mime, id, this.Received(id, mime));
                // Case is ignored in the keys, so dataset property names and user column names
                // find their column whatever their case.
                emails.Add(new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase)
                {
                    { "ID", id }, { "Subject", message.Subject }, { "From", message.FromAddress },
                    { "To", message.ToAddress }, { "Cc", message.CcAddress }, { "Body", message.Body },
                    { "DateReceived", message.DateReceived.ToString("s") }, { "Attachments", message.Attachments }
                });
            }
            return emails;
        }

        /// <summary>
        /// Every property compares true against its column (as dates when both sides are dates,
        /// else as text ignoring case), and a query, when given, stands in one of the values.
        /// </summary>
        private bool Matches(ExchangeObjectType type, Dictionary<String, String> values, List<Property> properties, String query)
        {
            foreach (Property property in properties ?? new List<Property>())
            {
                String actual;
                // actual stays null when the column is missing, and Compare then treats it as an
                // empty string.
                values.TryGetValue(this.ColumnName(type, property.Name ?? String.Empty), out actual);
                int order = Compare(actual, property.Value);
                // The operator text is parsed into Operator, with Equals passed as the default.
                Operator op = (property.Operator ?? String.Empty).StringToEnum(Operator.Equals);
                // Equals needs order 0 and GreaterThanOrEquals rejects order below 0; any other
                // operator rejects order above 0, so it acts as less-or-equal. For example, "5"
                // against "10" compares as text, gives order above 0, and passes
                // GreaterThanOrEquals.
                if (op == Operator.Equals ? order != 0 : op == Operator.GreaterThanOrEquals ? order < 0 : order > 0)
                    return false;
            }
            // The query is a case-insensitive substring test over every column, the ID column
            // included.
            return String.IsNullOrEmpty(query) ||
                   values.Values.Any(v => v != null && v.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static int Compare(String actual, String wanted)
        {
            DateTime a, w;
            // Dates are compared only when both sides parse; with one side not a date, both are
            // compared as text.
            if (DateTime.TryParse(actual, out a) && DateTime.TryParse(wanted, out w))
                return a.CompareTo(w);
            return String.Compare(actual ?? String.Empty, wanted ?? String.Empty, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// With a recurrence range, an appointment is kept when it overlaps StartDate..EndDate
        /// (an empty end of the range is open).
        /// </summary>
        private static bool InRange(Dictionary<String, String> values, AttachmentOptionsConstruct options)
        {
            var range = options == null ? null : options.ReOcurrenceConstruct;
            // With no range, the flag off, or no StartTime column (emails, contacts and tasks),
            // nothing is filtered out.
            if (range == null || !range.ReOcurrence || !values.ContainsKey("StartTime"))
                return true;
            // Overlap test: the appointment starts no later than the range end and ends no earlier
            // than the range start.
            return (String.IsNullOrEmpty(range.EndDate) || Compare(values["StartTime"], range.EndDate) <= 0) &&
                   (String.IsNullOrEmpty(range.StartDate) || Compare(values["EndTime"], range.StartDate) >= 0);
        }

        /// <summary>
        /// The column values to write; a date, typed in the current culture, goes as an ISO date
        /// and time in UTC.
        /// </summary>
        private Dictionary<String, String> Values(ExchangeObjectType type, List<Property> properties)
        {
            var values = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
            foreach (Property property in properties ?? new List<Property>())
            {
                String column = this.ColumnName(type, property.Name ?? String.Empty);
                // Convert.ToDateTime reads the text in the current culture and turns a null value
                // into DateTime.MinValue. ToUniversalTime treats an unspecified time as local, and
                // the output has milliseconds and a Z suffix. Other columns pass through as typed.
                values[column] = DateColumns.Contains(column, StringComparer.OrdinalIgnoreCase) ?
                    Convert.ToDateTime(property.Value).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) : property.Value;
            }
            return values;
        }

        private List<T> Move<T>(List<T> items, String folder)
        {
            foreach (T item in items)
            {
                // The ID property is looked up by reflection, and the ID from the move is written
                // back into the same item.
                var id = typeof(T).GetProperty("ID");
                id.SetValue(item, this.MoveObject((String)id.GetValue(item), folder));
            }
            return items;
        }

        private void Remove<T>(List<T> items)
        {
            // Nothing is sent when no object matched; otherwise every ID goes to Delete in one
            // call.
            if (items.Count > 0)
                this.Delete(items.Select(i => (String)typeof(T).GetProperty("ID").GetValue(i)).ToList());
        }
    }
}
