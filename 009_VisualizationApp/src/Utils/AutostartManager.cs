using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace Visualization.App.Utils
{
    /// <summary>
    /// Starts the application with the user's Windows session (with "--autostart") while connection
    /// history entries are marked for autostart.
    /// </summary>
    internal static class AutostartManager
    {
        private const string RUN_KEY_PATH = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string VALUE_NAME = "Visualization";
        private const string AUTOSTART_ARGUMENT = "--autostart";

        private static bool _IsAutostartEnabled;

        /// <summary>
        /// Adds or removes the start entry of the current user.
        /// </summary>
        public static void HandleAutostart(bool doEnable)
        {
            _IsAutostartEnabled = doEnable;
            WriteRunEntry(doEnable);
        }

        /// <summary>
        /// Writes the start entry again as last set, e.g. after the executable moved.
        /// </summary>
        public static void RestoreAutostartConfiguration()
        {
            WriteRunEntry(_IsAutostartEnabled || ReadRunEntry() != null);
        }

        private static string ReadRunEntry()
        {
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }

            using var key = Registry.CurrentUser.OpenSubKey(RUN_KEY_PATH, false);
            return key?.GetValue(VALUE_NAME) as string;
        }

        private static void WriteRunEntry(bool doEnable)
        {
            if (!OperatingSystem.IsWindows())
            {
                Logging.Logger.Default().Warn($"[{nameof(AutostartManager)}] Autostart is only available on Windows.");
                return;
            }

            using var key = Registry.CurrentUser.CreateSubKey(RUN_KEY_PATH, true);
            if (doEnable)
            {
                key.SetValue(VALUE_NAME, $"\"{Process.GetCurrentProcess().MainModule?.FileName}\" {AUTOSTART_ARGUMENT}");
            }
            else if (key.GetValue(VALUE_NAME) != null)
            {
                key.DeleteValue(VALUE_NAME);
            }
        }
    }
}
