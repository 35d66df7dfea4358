using System;
using Common.Settings;

namespace Visualization.App.Model.Diagnosis.Errors.Service
{
    /// <summary>
    /// Mails new error log entries of the live sources to the configured receivers.
    /// </summary>
    internal interface IErrorLogsMailService : IDisposable
    {
        bool IsRunning { get; }

        void UpdateSettings(IMailerSettings settings, ICultureSettings cultureSettings);

        bool Start();

        bool Stop();
    }

    /// <summary>
    /// Runs the <see cref="IErrorLogsMailService"/> while the settings and licence allow it.
    /// </summary>
    internal interface IErrorLogsMailServiceManager
    {
        bool IsRunning { get; }

        void Initialize();

        void Shutdown();
    }
}
