/*
 * Deletes a database file and its companion log file, whose name has "-log" inserted before the
 * extension: "C:\db\data.db" pairs with "C:\db\data-log.db". A file that doesn't exist is skipped.
 */
namespace Common.Util {
    using System.IO;

    public static class LiteDbUtils {
        public static void DeleteDatabaseFiles(string filePath) {
            if (File.Exists(filePath)) {
                File.Delete(filePath);
            }

            if (File.Exists(GetLogFilePath(filePath))) {
                File.Delete(GetLogFilePath(filePath));
            }
        }

        private static string GetLogFilePath(string filePath) {
            var actualDirectory = Path.GetDirectoryName(filePath);
            var actualFileName = Path.GetFileNameWithoutExtension(filePath);
            var actualFileExtension = Path.GetExtension(filePath);
            var logFileName = actualFileName + "-log" + actualFileExtension;

            // Without a directory part, the bare log file name is returned.
            if (actualDirectory != null) {
                return Path.Combine(actualDirectory, logFileName);
            }

            return logFileName;
        }
    }
}
