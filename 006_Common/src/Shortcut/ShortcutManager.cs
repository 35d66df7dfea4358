/*
 * Checks for, deletes and creates Windows shortcut files inside a special folder, each named after
 * the given name with a .lnk extension. Creation goes through a shell link object, which is
 * configured and then saved to that path.
 */
using System;
using System.Runtime.InteropServices.ComTypes;
using System.IO;

using Logging;

namespace Common.Shortcut {
    public static class ShortcutManager {
        private const string SHORTCUT_FILE_EXTENSION = ".lnk";

        public static bool DoesShortcutExist(Environment.SpecialFolder specialFolder, string name) {
            return File.Exists(Path.Combine(Environment.GetFolderPath(specialFolder), name + SHORTCUT_FILE_EXTENSION));
        }

        /// <summary>
        /// Does nothing when the shortcut file is absent, and errors from deleting it reach the
        /// caller.
        /// </summary>
        public static void RemoveShortcutFromDirectory(Environment.SpecialFolder specialFolder, string name) {
            var shortcutAddress = Path.Combine(Environment.GetFolderPath(specialFolder), name + SHORTCUT_FILE_EXTENSION);
            if (File.Exists(shortcutAddress)) {
                Logger.Default().Info("Deleting application shortcut: " + shortcutAddress);
                File.Delete(shortcutAddress);
            }
        }

        /// <summary>
        /// Arguments are set only when given. The same object is then cast to IPersistFile to write
        /// the .lnk file to the computed path.
        /// </summary>
        public static void AddShortcutToDirectory(Environment.SpecialFolder specialFolder, string executableFilePath,
            string name, string arguments) {
            // https://www.code-learner.com/c-sharp-method-to-get-shortcut-realization-link-file/
            var shellLink = (IShellLink) new ShellLink();
            shellLink.SetPath(executableFilePath);
            if (!string.IsNullOrEmpty(arguments)) {
                shellLink.SetArguments(arguments);
            }

            var shortcutStorage = (IPersistFile) shellLink;
            var shortcutAddress = Path.Combine(Environment.GetFolderPath(specialFolder),
                name + SHORTCUT_FILE_EXTENSION);
            Logger.Default().Info("Creating application shortcut: " + shortcutAddress);
            shortcutStorage.Save(shortcutAddress, false);
        }
    }
}
