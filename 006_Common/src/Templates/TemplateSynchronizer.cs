/*
 * Keeps the user's copy of the templates in step with the ones shipped next to the application.
 * TryCopyTemplates compares the integer in a hidden version file in the user's documents folder
 * with the one in the Templates folder beside the assembly. When the two differ, it copies the
 * version file first and then the schema and trend template trees through CopyData and
 * CopyFilesRecursively. If copying fails, the version file is deleted again so the next run
 * retries. All errors end up in the log instead of reaching the caller.
 */
using System;
using System.IO;

using Logging;

namespace Common.Templates {
    public static class TemplateSynchronizer {
        private const string SOLUTION_TEMPLATE_FOLDER = "Templates";

        private const string DOCUMENT_BELSAVIA_FOLDER = "Belsavia";
        private const string VERSION_FILE_NAME = ".version";

        private const string SCHEMA_TEMPLATES_SOURCE_NAME = "Schema";
        private const string TREND_TEMPLATES_SOURCE_NAME = "Trend";

        /// <summary>
        /// COPIES DIRECTORY FROM OLD TO THE NEW LOCATION, OVERWITES FILES IF ALREADY EXISTS IN NEW LOCATION.
        /// </summary>
        private static void CopyFilesRecursively(string sourcePath, string targetPath) {
            Logger.Default().Info("Starting to copy the template files...");

            if (!Directory.Exists(targetPath)) {
                DirectoryUtil.TryCreateDirectoryWithPermissions(targetPath, out bool _);
            }

            if (!Directory.Exists(sourcePath)) {
                Logger.Default().Warn("Source directory '" + sourcePath + "' does not exist. Cannot copy any templates.");
                return;
            }

            // Copy all the files & Replaces any files with the same name
            foreach (string dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories)) {
                // Each target path comes from an ordinal text replacement of the source path by
                // the target path; for source S and target T, S\a\b becomes T\a\b.
                string targetDirPath = dirPath.Replace(sourcePath, targetPath, StringComparison.Ordinal);
                Logger.Default().Info("Creating directory " + targetDirPath);
                DirectoryUtil.TryCreateDirectoryWithPermissions(targetDirPath, out bool _);
            }

            bool copyFailed = false;
            // The *.* pattern matches every file, including files without an extension.
            foreach (string sourceFilePath in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories)) {
                string destFilePath = sourceFilePath.Replace(sourcePath, targetPath, StringComparison.Ordinal);
                try {
                    Logger.Default().Info("Creating file " + destFilePath);
                    File.Copy(sourceFilePath, destFilePath, overwrite: true);
                } catch (Exception e) {
                    Logger.Default().Error("Could not copy file " + sourceFilePath + " to " + destFilePath, e);
                    copyFailed = true;
                }
            }

            Logger.Default().Info("Finished to copy the files");

            if (copyFailed) {
                throw new IOException("Could not copy all template files to " + targetPath);
            }
        }

        /// <summary>
        /// Turns the CodeBase URI of the executing assembly into a local folder path, and
        /// unescaping restores characters such as spaces encoded as %20.
        /// </summary>
        private static string AssemblyDirectory {
            get {
                UriBuilder uri = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }

        /// <summary>
        /// The source is &lt;assembly folder&gt;\Templates\&lt;sourceSubFolder&gt;, and the target
        /// is &lt;documents&gt;\&lt;fixed
        /// folder&gt;\&lt;templateFolderName&gt;\&lt;targetSubFolder&gt;.
        /// </summary>
        private static void CopyData(string templateFolderName, string sourceSubFolder, string targetSubFolder) {
            string sourcePathPattern = Path.Combine(AssemblyDirectory, SOLUTION_TEMPLATE_FOLDER, sourceSubFolder);
            string destPathPattern = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                DOCUMENT_BELSAVIA_FOLDER, templateFolderName, targetSubFolder);
            CopyFilesRecursively(sourcePathPattern, destPathPattern);
        }

        /// <summary>
        /// Returns null when the file is missing or its text is not an integer. int.TryParse
        /// accepts surrounding whitespace, so a trailing newline still parses.
        /// </summary>
        private static int? GetVersionOfTemplates(string filePath) {
            if (!File.Exists(filePath)) {
                return null;
            }

            using StreamReader sr = new StreamReader(filePath);
            var versionStr = sr.ReadToEnd();
            if(int.TryParse(versionStr, out var number)) {
                return number;
            }

            return null;
        }

        /// <summary>
        /// COPIES THE TEMPLATES ONLY IF THE INSTALLED VERSION DIFFERS FROM THE DELIVERED ONE, OTHERWISE DOESN'T COPY THEM.
        /// </summary>
        public static void TryCopyTemplates(string templateFolderName, string schemaSubFolderName, string trendSubFolderName) {
            var logger = Logger.Default();
            try {
                logger.Info("Started synchronization of templates...");
                var destTemplateVersionPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    DOCUMENT_BELSAVIA_FOLDER, templateFolderName, VERSION_FILE_NAME);
                var sourceTemplateVersionPath =
                    Path.Combine(AssemblyDirectory, SOLUTION_TEMPLATE_FOLDER, VERSION_FILE_NAME);

                var destVersion = GetVersionOfTemplates(destTemplateVersionPath);
                var sourceVersion = GetVersionOfTemplates(sourceTemplateVersionPath);
                logger.Info($"Templates version installed: {destVersion} - delivered version: {sourceVersion}");

                if (destVersion == null
                    || sourceVersion != destVersion) {
                    logger.Info("Template versions differ. Update template files.");

                    // Copy version file
                    logger.Info("Copy version file.");
                    var destFolder = Path.GetDirectoryName(destTemplateVersionPath);
                    if (!Directory.Exists(destFolder)) {
                        DirectoryUtil.TryCreateDirectoryWithPermissions(destFolder, out _);
                    }
                    // we need to clear the attributes, otherwise deletetion and overwriting may not be possible.
                    // more information https://stackoverflow.com/a/3600931
                    if (File.Exists(destTemplateVersionPath)) {
                        File.SetAttributes(destTemplateVersionPath, FileAttributes.Normal);
                        File.Delete(destTemplateVersionPath);
                    }

                    // The version file is written before the templates, so the failure handler
                    // below has a file to remove.
                    File.Copy(sourceTemplateVersionPath, destTemplateVersionPath, overwrite: true);

                    try {
                        // Failing to hide the file is logged only as a warning, and copying
                        // continues.
                        File.SetAttributes(destTemplateVersionPath, FileAttributes.Hidden);
                    } catch (Exception e) {
                        logger.Warn("Failed to set version file hidden attribute.", e);
                    }

                    try {
                        // Copy schema templates
                        logger.Info("Copy schema template files.");
                        CopyData(templateFolderName, SCHEMA_TEMPLATES_SOURCE_NAME, schemaSubFolderName);

                        // Copy trend templates
                        logger.Info("Copy trend template files.");
                        CopyData(templateFolderName, TREND_TEMPLATES_SOURCE_NAME, trendSubFolderName);
                    } catch {
                        // remove the version file so that the next run copies the templates again
                        File.SetAttributes(destTemplateVersionPath, FileAttributes.Normal);
                        File.Delete(destTemplateVersionPath);
                        throw;
                    }
                }
            } catch (Exception e) {
                // Errors from every step, including the rethrow above, are logged here and not
                // passed on to the caller.
                logger.Error("Failed to copy template files.", e);
            }

            logger.Info("Finished synchronization of templates");
        }
    }
}
