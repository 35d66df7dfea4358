/*
 * Builds a mail from localized subject and body texts and pre-fills the recipients from the
 * attachment's file extension. The mail can only go out while the ';'-separated recipient text
 * yields at least one address. The send command checks that again, passes subject, body, address
 * list and the optional attachment to OutlookMailer, and then completes the dialog with OK.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using Common.Email;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.ViewModel.Dialog.Mail
{
    /// <summary>
    /// Writes a mail, optionally with an exported file attached, and hands it to Outlook.
    /// Configuration files go to the configuration address, other files to the error log address.
    /// </summary>
    internal class MailSendDialogViewModel : AbstractConfirmDialogViewModel
    {
        private IAsyncCommand _SendMailCommand;
        private string _BackingFieldRecipients;

        public MailSendDialogViewModel()
            : this(null)
        {
        }

        public MailSendDialogViewModel(string attachmentPath)
        {
            AttachmentPath = attachmentPath;
            Subject = ViewLocalizationManager.Instance.TXT_MAIL_COMMUNICATION_SUBJECT;
            Body = ViewLocalizationManager.Instance.TXT_MAIL_COMMUNICATION_BODY;

            if (attachmentPath != null)
            {
                // GetExtension keeps the dot, so "plant.IBN" gives ".IBN", which matches ".ibn"
                // ignoring case. A path without an extension gives an empty string and therefore
                // the error log address.
                string extension = Path.GetExtension(attachmentPath);
                bool isConfiguration = string.Equals(extension, ".ibn", StringComparison.OrdinalIgnoreCase)
                                       || string.Equals(extension, ".cfg", StringComparison.OrdinalIgnoreCase);
                // Written to the field, so construction raises no change or validity event.
                _BackingFieldRecipients = isConfiguration ? OutlookMailer.CONFIGURATION_FILES_RECIPIENT : OutlookMailer.ERROR_PROTOCOL_FILES_RECIPIENT;
            }
        }

        public override string WindowTitle => ViewLocalizationManager.Instance.APP_SEND_MAIL;

        public string AttachmentPath { get; }

        /// <summary>
        /// The addresses, separated by ';'.
        /// </summary>
        public string Recipients
        {
            get => _BackingFieldRecipients;
            set
            {
                _BackingFieldRecipients = value;
                RaisePropertyChanged();
                RaiseValidityChanged();
            }
        }

        public string Subject { get; set; }

        public string Body { get; set; }

        public override bool AreAllFieldsValid => GetRecipients().Count > 0;

        /// <summary>
        /// Hands the mail to Outlook and closes the dialog.
        /// </summary>
        public IAsyncCommand SendMailCommand => _SendMailCommand ??= new AsyncCommand(() =>
        {
            // Sends nothing and leaves the dialog open while no address is given.
            if (!AreAllFieldsValid)
            {
                return;
            }

            var attachments = AttachmentPath == null ? new List<string>() : new List<string> { AttachmentPath };
            OutlookMailer.TrySendEmailWithAttachments(Subject, Body, GetRecipients(), attachments);
            Completion?.TrySetResult(DialogResult.OK);
        }, this);

        private List<string> GetRecipients()
        {
            // Example: "a@x; ;b@y " splits into "a@x", " " and "b@y ", which are trimmed; the
            // empty entry is dropped, leaving two addresses. A null text gives an empty list.
            return (Recipients ?? string.Empty).Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }
    }
}
