using System;
using System.Collections.Generic;
using System.IO;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Constructs;
using AutoMate.Plugins.Email.Datasets;
using AutoMate.Plugins.Email.Filters;
using MimeKit;

namespace AutoMate.Plugins.Email.Core
{
    /// <summary>
    /// The message steps over any protocol: each client lists the IDs of the messages in its
    /// folder, loads one, tells its read state and receive date, and deletes; the rest is here.
    /// </summary>
    public abstract class MailboxClient
    {
        /// <summary>The unique IDs of the folder's messages, in folder order.</summary>
        protected abstract IList<String> MessageIds();

        protected abstract MimeMessage GetMime(String id);

        protected abstract DateTime Received(String id, MimeMessage message);

        protected virtual bool IsRead(String id)
        {
            return false;
        }

        protected abstract void Delete(IList<String> ids);

        public List<MessageDataset> GetAllHeaders(bool remove, MessageFilter filter)
        {
            List<MessageDataset> messages = this.Collect(filter, remove, null, null, SaveMode.Overwrite);
            foreach (MessageDataset message in messages)
            {
                message.Body = String.Empty;
                message.BodyHtml = String.Empty;
            }
            return messages;
        }

        public List<MessageDataset> GetAllMessages(MessageFilter filter, bool remove, AttachmentOptionsConstruct options)
        {
            return this.Collect(filter, remove, options, null, SaveMode.Overwrite);
        }

        public List<MessageDataset> ArchiveAllMessages(MessageFilter filter, bool remove, String destination, SaveMode mode)
        {
            return this.Collect(filter, remove, null, destination, mode);
        }

        public void DeleteAllMessages(MessageFilter filter)
        {
            this.Collect(filter, true, null, null, SaveMode.Overwrite);
        }

        public MessageDataset GetSingleMessages(int number, String id, bool remove, AttachmentOptionsConstruct options)
        {
            id = this.Resolve(number, id);
            MimeMessage mime = this.GetMime(id);
            MessageDataset message = MimeMapping.ToDataset(mime, id, this.Received(id, mime));
            message.Attachments = MimeMapping.SaveAttachments(mime, options);
            if (remove)
                this.Delete(new[] { id });
            return message;
        }

        public MessageDataset GetSingleMessages(String id, bool remove, AttachmentOptionsConstruct options)
        {
            return this.GetSingleMessages(-1, id, remove, options);
        }

        public void DeleteSingleMessages(int number, String id)
        {
            this.Delete(new[] { this.Resolve(number, id) });
        }

        public void DeleteSingleMessages(String id)
        {
            this.DeleteSingleMessages(-1, id);
        }

        /// <summary>
        /// The ID of the message with that 1-based number when the number is above 0, else the ID
        /// itself; a message not in the folder is out of range.
        /// </summary>
        private String Resolve(int number, String id)
        {
            IList<String> ids = this.MessageIds();
            if (number > 0 ? number > ids.Count : !ids.Contains(id))
                throw new ArgumentOutOfRangeException(null, "The specified message is out of range.");
            return number > 0 ? ids[number - 1] : id;
        }

        /// <summary>
        /// Maps every message that passes the filter, saving its attachments or archiving it into
        /// a folder when asked, then removes those taken when asked.
        /// </summary>
        protected List<MessageDataset> Collect(MessageFilter filter, bool remove, AttachmentOptionsConstruct options, String archive, SaveMode mode)
        {
            var messages = new List<MessageDataset>();
            var taken = new List<String>();

            foreach (String id in this.MessageIds())
            {
                MimeMessage mime = this.GetMime(id);
                MessageDataset message = MimeMapping.ToDataset(mime, id, this.Received(id, mime));
                if (filter != null && !filter.IsMatch(message, this.IsRead(id)))
                    continue;

                message.Attachments = MimeMapping.SaveAttachments(mime, options);
                if (archive != null)
                {
                    String name = String.IsNullOrWhiteSpace(message.Subject) ? "message" : message.Subject;
                    message.File = MimeMapping.SavePath(archive, name + ".eml", mode);
                    using (var stream = File.Create(message.File))
                        mime.WriteTo(stream);
                }
                messages.Add(message);
                taken.Add(id);
            }

            if (remove && taken.Count > 0)
                this.Delete(taken);
            return messages;
        }
    }
}
