/*
 * Converts between MimeKit messages and the plugin's types, and saves files to disk. ToDataset and
 * SaveAttachments turn a received message into a row and, when asked, into attachment files.
 * SavePath chooses every saved file's path, archived messages included. ToMime builds an outgoing
 * message from a MessageConstruct, with Addresses, ParseAddresses and FileName as shared helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AutoMate.Plugins.Email.Actions;
using AutoMate.Plugins.Email.Constructs;
using AutoMate.Plugins.Email.Datasets;
using MimeKit;

namespace AutoMate.Plugins.Email.Core
{
    /// <summary>
    /// The one mapping from a MimeMessage to a MessageDataset and from a MessageConstruct to a
    /// MimeMessage, shared by every client.
    /// </summary>
    public static class MimeMapping
    {
        /// <summary>
        /// Maps a message; Attachments holds the attachment file names.
        /// </summary>
        public static MessageDataset ToDataset(MimeMessage message, String id, DateTime received)
        {
            // The headers are written in their raw form and read back as UTF-8 text for the
            // Headers column.
            var headers = new MemoryStream();
            message.Headers.WriteTo(headers);

            // FromAddress keeps bare addresses, while Address keeps the raw From header, display
            // names included, trimmed.
            return new MessageDataset
            {
                Headers = System.Text.Encoding.UTF8.GetString(headers.ToArray()),
                MessageID = id,
                ReplyAddress = Addresses(message.ReplyTo),
                FromAddress = Addresses(message.From),
                ToAddress = Addresses(message.To),
                CcAddress = Addresses(message.Cc),
                Subject = message.Subject ?? String.Empty,
                Body = message.TextBody ?? String.Empty,
                BodyHtml = message.HtmlBody ?? String.Empty,
                Attachments = String.Join(";", message.Attachments.Select(FileName)),
                DateReceived = received,
                Address = (message.Headers[HeaderId.From] ?? String.Empty).Trim()
            };
        }

        /// <summary>
        /// Saves the message's attachments as the options say (making their folder when missing)
        /// and returns their full paths, ';'-separated; without saving, their names.
        /// </summary>
        public static String SaveAttachments(MimeMessage message, AttachmentOptionsConstruct options)
        {
            // Without options, or with saving off, only the names are listed, as ToDataset does.
            if (options == null || !options.SaveAttachment)
                return String.Join(";", message.Attachments.Select(FileName));

            var paths = new List<String>();
            // With no destination the files land in the current directory, because SavePath
            // combines an empty folder with the name.
            if (!String.IsNullOrEmpty(options.Destination))
                Directory.CreateDirectory(options.Destination);
            foreach (MimeEntity attachment in message.Attachments)
            {
                String path = SavePath(options.Destination, FileName(attachment), options.Mode);
                using (var stream = File.Create(path))
                {
                    // An attached message is written whole as MIME; any other part has its
                    // transfer encoding undone, base64 decoded to bytes for example.
                    if (attachment is MessagePart)
                        ((MessagePart)attachment).Message.WriteTo(stream);
                    else
                        ((MimePart)attachment).Content.DecodeTo(stream);
                }
                paths.Add(path);
            }
            return String.Join(";", paths);
        }

        /// <summary>
        /// The path a file of that name is saved to: with Overwrite the name itself, with Increment
        /// the first of "name (2).ext", "name (3).ext"... that does not exist yet.
        /// </summary>
        public static String SavePath(String folder, String name, SaveMode mode)
        {
            // Both the platform's invalid characters and the Windows set become '_', so "Q1/Q2:
            // plan" becomes "Q1_Q2_ plan" on any system.
            foreach (char c in Path.GetInvalidFileNameChars().Concat("\\/:*?\"<>|"))
                name = name.Replace(c, '_');

            String path = Path.Combine(folder ?? String.Empty, name);
            // Overwrite returns the path even when it exists. With Increment, if "a.pdf" and "a
            // (2).pdf" exist, the loop stops at "a (3).pdf".
            for (int n = 2; mode == SaveMode.Increment && File.Exists(path); n++)
            {
                path = Path.Combine(folder ?? String.Empty,
                    String.Format("{0} ({1}){2}", Path.GetFileNameWithoutExtension(name), n, Path.GetExtension(name)));
            }
            return path;
        }

        /// <summary>
        /// Builds the message to send, with its body (from the body file when asked), attachments
        /// (each pattern expanded in its folder) and headers.
        /// </summary>
        public static MimeMessage ToMime(MessageConstruct construct)
        {
            var message = new MimeMessage();
            // Lists may use ';' as well as ',', since ParseAddresses turns one into the other; a
            // blank field adds nobody.
            message.From.AddRange(ParseAddresses(construct.From));
            message.To.AddRange(ParseAddresses(construct.To));
            message.Cc.AddRange(ParseAddresses(construct.CC));
            message.Bcc.AddRange(ParseAddresses(construct.BCC));
            message.ReplyTo.AddRange(ParseAddresses(construct.ReplyTo));
            message.Subject = construct.Subject ?? String.Empty;

            String body = construct.Body ?? String.Empty;
            // With IsBodyFile, Body is a path whose text becomes the body; an empty path gives an
            // empty body without reading any file.
            if (construct.IsBodyFile)
                body = body.Length > 0 ? File.ReadAllText(body) : String.Empty;

            var builder = new BodyBuilder();
            if (construct.IsHTML)
                builder.HtmlBody = body;
            else
                builder.TextBody = body;

            if (!String.IsNullOrEmpty(construct.AttachmentPath))
            {
                foreach (String attach in construct.AttachmentPath.Split(';'))
                {
                    // Each entry splits into a folder and a file-name pattern, so a path ending in
                    // "*.pdf" attaches every matching file in that folder; a pattern that matches
                    // nothing adds nothing.
                    foreach (String file in Directory.GetFiles(Path.GetDirectoryName(attach), Path.GetFileName(attach)))
                        builder.Attachments.Add(file);
                }
            }
            message.Body = builder.ToMessageBody();

            if (!String.IsNullOrEmpty(construct.XMailer))
                message.Headers.Add("X-Mailer", construct.XMailer);
            if (!String.IsNullOrEmpty(construct.Importance))
                message.Importance = (MessageImportance)Enum.Parse(typeof(MessageImportance), construct.Importance, true);
            // Normal adds no header, confidential is written as Company-Confidential, and any
            // other value is written as given.
            if (!String.IsNullOrEmpty(construct.Sensitivity) && construct.Sensitivity != "normal")
                message.Headers.Add("Sensitivity", construct.Sensitivity == "confidential" ? "Company-Confidential" : construct.Sensitivity);
            if (construct.IsReadReceiptRequested)
                message.Headers.Add(HeaderId.DispositionNotificationTo, message.From.ToString());
            if (construct.IsDeliveryReceiptRequested)
                message.Headers.Add("Return-Receipt-To", message.From.ToString());

            if (!String.IsNullOrEmpty(construct.CustomHeaders))
            {
                // Pieces are split at newlines and ';', so "X-A: 1;X-B: 2" adds two headers. A
                // piece with no colon, or with the colon first, is skipped, and Trim drops any
                // '\r'.
                foreach (String line in construct.CustomHeaders.Split(new[] { '\n', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0)
                        message.Headers.Add(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
                }
            }
            return message;
        }

        /// <summary>
        /// The bare addresses of a list, comma-separated.
        /// </summary>
        private static String Addresses(InternetAddressList list)
        {
            // Display names are dropped and each mailbox's address is joined with ", ".
            return String.Join(", ", list.Mailboxes.Select(m => m.Address));
        }

        private static InternetAddressList ParseAddresses(String text)
        {
            return String.IsNullOrWhiteSpace(text) ? new InternetAddressList() : InternetAddressList.Parse(text.Replace(';', ','));
        }

        private static String FileName(MimeEntity attachment)
        {
            // The order is the Content-Disposition file name, then the Content-Type name, then
            // "attachment".
            return attachment.ContentDisposition?.FileName ?? attachment.ContentType.Name ?? "attachment";
        }
    }
}
