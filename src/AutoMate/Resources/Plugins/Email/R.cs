/*
 * Holds the Email and Exchange plug-in's log and error texts as constants, with their arguments
 * filled in by position in String.Format style.
 */
using System;

namespace AutoMate.Resources.Plugins.Email
{
    /// <summary>
    /// The plug-in's log lines and error messages; the ones ending in _f take {0}.
    /// </summary>
    public static class R
    {
        /// <summary>
        /// These are const fields, so C# copies their values into each calling assembly at compile
        /// time; after a text changes, callers in other assemblies must be rebuilt to see it.
        /// </summary>
        public const String ActivityRunningEmailEndSession = "Ending email session '{0}'.";
        public const String ActivityRunningEmailGetAllHeaders = "Getting all headers from {0}.";
        public const String ActivityRunningEmailGetAllMessages = "Getting all messages from {0}.";
        public const String ActivityRunningEmailGetSingleMessage = "Getting a single message from {0}.";
        public const String ActivityRunningEmailDeleteSingleMessage = "Deleting a single message from {0}.";
        public const String ActivityRunningEmailDeleteAllMessages = "Deleting all messages from {0}.";
        /// <summary>
        /// Takes two arguments in this order: the mailbox, then the archive target. A call that
        /// passes only one argument fails when formatted.
        /// </summary>
        public const String ActivityRunningEmailArchiveAllMessages = "Archiving all messages from {0} into '{1}'.";
        /// <summary>
        /// Takes three arguments in this order: the message, its recipients and its sender. The
        /// trailing 1 is part of the name.
        /// </summary>
        public const String ActivityRunningEmailSendMessage1 = "Sending message '{0}' to {1} from {2}.";
        public const String ActivityRunningExchangeCreateSession = "Creating session '{0}'.";
        public const String ActivityRunningExchangeEndSession = "Ending Exchange session '{0}'.";
        public const String ActivityRunningExchangeCreateObject = "Creating an Exchange {0}.";
        public const String ActivityResultsExchangeCreateObjectItemAddress = "Created item: {0}";
        public const String ActivityRunningExchangeGetObjects = "Getting Exchange {0} objects.";
        public const String ActivityRunningExchangeMoveObjects = "Moving Exchange {0} objects.";
        public const String ActivityRunningExchangeDeleteObjects = "Deleting Exchange {0} objects.";
        /// <summary>
        /// Takes two arguments: the object, then the target folder.
        /// </summary>
        public const String ActivityRunningExchangeMoveSingleObject = "Moving Exchange object {0} to '{1}'.";
        public const String ActivityRunningExchangeDeleteSingleObject = "Deleting Exchange object {0}.";
        /// <summary>
        /// Takes two arguments: the object, then the text shown in the parentheses.
        /// </summary>
        public const String ActivityRunningExchangeModifyObject = "Modifying Exchange object {0} ({1}).";
        /// <summary>
        /// The error texts from here to ErrorDefaultMailServerNotFound and ErrorSessionNotValid
        /// take no argument, except ErrorEmailFailed_f, ErrorFileNotExist_f and
        /// ErrorFilesNotFound_f.
        /// </summary>
        public const String ErrorHostNotFound = "The mail server's host was not found.";
        public const String ErrorCouldNotLogOnUser = "The user could not log on: wrong user name or password.";
        public const String ErrorConnectionRefused = "The mail server refused the connection.";
        public const String ErrorMessageDoesNotExist = "The message does not exist.";
        public const String ErrorTimeOut = "The mail server did not answer in time.";
        public const String ErrorInvalidCertificate = "The server's certificate is not valid.";
        public const String ErrorWrongFromEmail = "The sender's address was not accepted.";
        public const String ErrorUnauthorizedAccess = "Access was refused (401 Unauthorized).";
        public const String ErrorInvalidURI = "The server's address is not valid or was not found.";
        /// <summary>
        /// Each _f text takes exactly one argument, placed where {0} stands. For the two Failed
        /// texts, that argument is the step's own failure text.
        /// </summary>
        public const String ErrorEmailFailed_f = "The email step failed: {0}";
        public const String ErrorFileNotExist_f = "The file '{0}' does not exist.";
        public const String ErrorFilesNotFound_f = "No file matches '{0}'.";
        public const String ErrorDefaultMailServerNotFound = "No default mail server is set.";
        public const String ErrorSessionNotValid = "The session is not valid for this step.";
        public const String ErrorExchangeObjectNotFound_f = "The Exchange object '{0}' was not found.";
        public const String ErrorExchangeFailed_f = "The Exchange step failed: {0}";
        public const String ErrorNoExchangeObjectsFound = "No Exchange objects were found.";
    }
}
