using System;
using System.Collections.Generic;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Constructs;
using AutoMate.Plugins.Email.Datasets;
using AutoMate.Plugins.Email.Filters;

namespace AutoMate.Plugins.Email.Core
{
    /// <summary>
    /// A mailbox read over IMAP or POP3. A message is picked by its 1-based number in the folder
    /// when the number is above 0, else by its ID on the server.
    /// </summary>
    public interface IGetEmail
    {
        void Connect();

        void Disconnect();

        List<MessageDataset> GetAllHeaders(bool remove, MessageFilter filter);

        List<MessageDataset> GetAllMessages(MessageFilter filter, bool remove, AttachmentOptionsConstruct options);

        MessageDataset GetSingleMessages(int number, String id, bool remove, AttachmentOptionsConstruct options);

        void DeleteSingleMessages(int number, String id);

        void DeleteAllMessages(MessageFilter filter);

        List<MessageDataset> ArchiveAllMessages(MessageFilter filter, bool remove, String destination, SaveMode mode);
    }
}
