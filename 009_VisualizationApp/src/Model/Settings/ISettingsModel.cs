/*
 * Contract for application settings: exposes and saves the settings object, reports whether the
 * language may change, sends a cancellable SMTP test mail returning success with a status message,
 * and lists third-party licenses of the kinds named below.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Common.Settings;

namespace Visualization.App.Model.Settings
{
    internal interface ISettingsModel
    {
        event EventHandler LanguageChangeableFlagChanged;

        IApplicationSettings AppSettings { get; }

        bool IsLanguageChangeable { get; }

        void SaveSettings();

        Task<(bool success, string statusMessage)> SendTestMailAsync(string senderAddress, IList<string> receiverAddresses, string subject, string message, string smtpServerNameOrIp, int smtpPort, string smtpUserName, string smtpPassword, CancellationToken token);

        IReadOnlyList<ThirdPartySoftwareLicense> GetThirdPartySoftwareLicenses();
    }

    public enum SoftwareLicenseTypeEnum
    {
        MIT,
        Apache2,
        BSD3,
        MsDotNet,
        TraegerOpc
    }
}
