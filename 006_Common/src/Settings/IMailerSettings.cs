/*
 * Describes the SMTP e-mail alert setup: server, credentials, sender, recipients, an on/off
 * switch, and when notifications go out, set by a nested NotificationMode and a begin/end time
 * frame. The password is held as a SecureString. Outside code refers to the nested enum as
 * IMailerSettings.NotificationMode.
 */
using System;
using System.Collections.Generic;
using System.Security;

namespace Common.Settings
{
    public interface IMailerSettings
    {
        NotificationMode SmtpNotificationMode { get; set; }

        TimeSpan SmtpNotificationTimeframeBegin { get; set; }

        TimeSpan SmtpNotificationTimeframeEnd { get; set; }

        string SmtpServerNameOrIp { get; set; }

        int SmtpPort { get; set; }

        string SmtpUserName { get; set; }

        SecureString SmtpUserPassword { get; set; }

        string SenderAddress { get; set; }

        string SenderName { get; set; }

        IList<string> RecipientsList { get; set; }

        bool IsActivated { get; set; }

        public enum NotificationMode
        {
            Immediately,
            Hourly,
            HourlyImmediateAlarms,
        }
    }
}
