/*
 * Declares what an Exchange client offers two kinds of steps. The message calls mirror IGetEmail
 * but name a message only by its ID. The object calls pick appointments, contacts, tasks or emails
 * by a list of Property conditions plus a query text, and return them as datasets. Create returns
 * a string naming the new object, which the Modify, Delete and Move calls then take as its ID.
 */
using System;
using System.Collections.Generic;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Constructs;
using AutoMate.Plugins.Email.Data;
using AutoMate.Plugins.Email.Datasets;
using AutoMate.Plugins.Email.Filters;

namespace AutoMate.Plugins.Email.Core
{
    /// <summary>
    /// An Exchange mailbox: its messages, and its appointments, contacts, tasks and emails as
    /// objects. Objects are found by their properties and a query text, and named by their ID.
    /// </summary>
    public interface IExchange
    {
        void Connect();

        List<MessageDataset> GetAllHeaders(bool remove, MessageFilter filter);

        List<MessageDataset> GetAllMessages(MessageFilter filter, bool remove, AttachmentOptionsConstruct options);

        MessageDataset GetSingleMessages(String id, bool remove, AttachmentOptionsConstruct options);

        void DeleteSingleMessages(String id);

        void DeleteAllMessages(MessageFilter filter);

        /// <summary>
        /// Here destination and mode say where archived copies go and how a name clash is settled.
        /// </summary>
        List<MessageDataset> ArchiveAllMessages(MessageFilter filter, bool remove, String destination, SaveMode mode);

        void SendEmail(MessageConstruct message);

        List<AppointmentDataset> GetAppointments(List<Property> properties, String query, AttachmentOptionsConstruct options);

        List<ContactDataset> GetContacts(List<Property> properties, String query, AttachmentOptionsConstruct options);

        List<TaskDataset> GetTasks(List<Property> properties, String query, AttachmentOptionsConstruct options);

        List<EmailDataset> GetEmails(List<Property> properties, String query, AttachmentOptionsConstruct options);

        /// <summary>
        /// The move calls take the target folder by name and return the moved objects as datasets.
        /// </summary>
        List<AppointmentDataset> MoveAppointments(List<Property> properties, String query, String folder);

        List<ContactDataset> MoveContacts(List<Property> properties, String query, String folder);

        List<TaskDataset> MoveTasks(List<Property> properties, String query, String folder);

        List<EmailDataset> MoveEmails(List<Property> properties, String query, String folder);

        /// <summary>
        /// Deletes the matching appointments; with reOcurrence, only those that begin by endDate.
        /// </summary>
        void DeleteAppointments(List<Property> properties, String query, bool reOcurrence, String endDate);

        void DeleteContacts(List<Property> properties, String query);

        void DeleteTasks(List<Property> properties, String query);

        void DeleteEmails(List<Property> properties, String query);

        /// <summary>
        /// The create calls take only the new object's values, with no query.
        /// </summary>
        String CreateAppointment(List<Property> properties);

        String CreateContact(List<Property> properties);

        String CreateTask(List<Property> properties);

        void ModifyAppointment(String id, List<Property> properties);

        void ModifyContact(String id, List<Property> properties);

        void ModifyTask(String id, List<Property> properties);

        /// <summary>
        /// The single-object calls take just an ID, with no object kind.
        /// </summary>
        void DeleteSingleObject(String id);

        void MoveSingleObject(String id, String folder);
    }
}
