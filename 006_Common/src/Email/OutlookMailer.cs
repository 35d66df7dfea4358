using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Common.Email
{
    /// <summary>
    /// Sends mail with attachments through a local Outlook installation through COM, in batches
    /// kept under MAXSIZE_MAIL.
    /// </summary>
    public class OutlookMailer
    {
        /// <summary>
        /// Limit in kilobytes (1024 bytes), compared with the sizes from CalculateFileSizes.
        /// </summary>
        public const int MAXSIZE_MAIL = 4096; // in Kilobytes
        public const string ERROR_PROTOCOL_FILES_RECIPIENT = "visu.errprot@mailhost.example";
        public const string CONFIGURATION_FILES_RECIPIENT = "visu.ibnprot@mailhost.example";
        public const string REQUEST_LAST_CONFIGURATION_FILE_RECIPIENT = "IBNAnforderung@mailhost.example";

        /// <summary>
        /// Checks if the Microsoft Outlook is installed on system.
        /// </summary>
        /// <returns>True if installed.</returns>
        public static bool IsOutlookInstalled()
        {
            // Only checks that the ProgID is registered; it does not start Outlook.
            Type outlookAppType = Type.GetTypeFromProgID("Outlook.Application");
            return outlookAppType != null;
        }

        /// <summary>
        /// Sending an email with an attached file to all recipients.
        /// </summary>
        /// <param name="subject">Subject of the email.</param>
        /// <param name="body">Body of the email.</param>
        /// <param name="recipients">List of recipients. The addresses could be entered as email addresses or system names.</param>
        /// <param name="attachments">Attached filenames with absolute paths.</param>
        /// <param name="automaticSend">Default true. Sends automatically a mail to the recipients. If false, the mail must be sent by the user.</param>
        public static void TrySendEmailWithAttachments(string subject, string body, List<string> recipients, List<string> attachments, bool automaticSend = true)
        {
            if (!IsOutlookInstalled())
            {
                throw new OutlookException("Outlook not installed on System");
            }

            // CLSID of the Outlook Application COM class; creating it starts or attaches to
            // Outlook.
            Type outlookType = Type.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046"));
            Outlook.Application outlook = (Outlook.Application)Activator.CreateInstance(outlookType);
            Dictionary<string, double> fileWithSizes = CalculateFileSizes(attachments);

            // in the case that the files are greater than 4096 kb
            if (fileWithSizes.Where(file => file.Value > 0).Sum(x => x.Value) > MAXSIZE_MAIL)
            {
                List<AttachmentBatch> batches = new List<AttachmentBatch>();

                // First-fit: each file goes to the first batch it fits in. With files of 3000,
                // 2000 and 1000 KB the batches become 3000+1000 and 2000. A single file of 4096 KB
                // or more still gets its own batch.
                foreach (KeyValuePair<string, double> kvp in fileWithSizes)
                {
                    // Strict less-than, so a batch never reaches exactly MAXSIZE_MAIL.
                    AttachmentBatch batch = batches.FirstOrDefault(x => x.Size + kvp.Value < MAXSIZE_MAIL);

                    if (batch == null)
                    {
                        batch = new AttachmentBatch();
                        batches.Add(batch);
                    }

                    batch.Size += Math.Max(kvp.Value, 0);
                    batch.Attachments.Add(kvp.Key);
                }

                foreach (AttachmentBatch batch in batches)
                {
                    // Each batch becomes a separate mail with the same subject and body.
                    SendEmailWithAttachments(outlook, subject, body, recipients, batch.Attachments, automaticSend);
                }
            }
            else
            {
                // This path includes unreadable files, as the batched path does.
                SendEmailWithAttachments(outlook, subject, body, recipients, attachments, automaticSend);
            }
        }

        /// <summary>
        /// Sends an email.
        /// </summary>
        /// <param name="application">The Outlook application.</param>
        /// <param name="subject">The e-mail subject.</param>
        /// <param name="body">The e-mail body text.</param>
        /// <param name="recipients">List of recipients.</param>
        /// <param name="attachments">List of attached files.</param>
        /// <param name="automaticSend">Default true. Sends automatically a mail to the recipients. If false, the mail must be sent by the user.</param>
        private static void SendEmailWithAttachments([NotNull] Outlook.Application application, string subject, string body, List<string> recipients, List<string> attachments, bool automaticSend)
        {
            // Throws NullReferenceException below if the item is not a MailItem.
            Outlook.MailItem mailItem = application.CreateItem(Outlook.OlItemType.olMailItem) as Outlook.MailItem;

            foreach (string element in recipients)
            {
                // Entries may be names as well as addresses; Outlook resolves them against its
                // address books.
                mailItem.Recipients.Add(element);
            }

            // All recipients must resolve; if one fails, nothing is sent and the created item is
            // left unsent.
            if (mailItem.Recipients.ResolveAll())
            {
                mailItem.Subject = subject;
                mailItem.HTMLBody = body;
                mailItem.BodyFormat = Outlook.OlBodyFormat.olFormatHTML;

                foreach (string element in attachments ?? new List<string>())
                {
                    // olByValue embeds a copy of the file; a missing path throws from Outlook.
                    mailItem.Attachments.Add(element, Outlook.OlAttachmentType.olByValue, Type.Missing, Type.Missing);
                }

                if (automaticSend)
                {
                    mailItem.Send();
                }
                else
                {
                    // Outlook window with the sender and recipient, the message and the attached files. The mail must be sent by the user.
                    mailItem.Display();
                }
            }
            else
            {
                throw new OutlookException("Recipients could not be resolved");
            }
        }

        /// <summary>
        /// Calculates the file sizes and returns a dictionary with file path (absolute path) and file size in kilobytes
        /// </summary>
        /// <param name="attachments">The attachments.</param>
        /// <returns>dictionary</returns>
        private static Dictionary<string, double> CalculateFileSizes(List<string> attachments)
        {
            // Duplicate paths make Add throw ArgumentException.
            Dictionary<string, double> fileWithSizes = new Dictionary<string, double>();

            if (attachments != null)
            {
                foreach (string file in attachments)
                {
                    double fileSize;
                    try
                    {
                        FileInfo info = new FileInfo(file);
                        fileSize = info.Length;
                    }
                    catch
                    {
                        // Any error, including a missing file, marks the size as -1, which becomes
                        // a negative kilobyte value below.
                        fileSize = -1;
                    }

                    // Bytes to kilobytes: 2,097,152 bytes gives 2048.
                    fileWithSizes.Add(file, fileSize / 1024);
                }
            }

            return fileWithSizes;
        }
    }
}
