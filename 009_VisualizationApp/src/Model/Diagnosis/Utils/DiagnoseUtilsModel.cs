/*
 * Launches external tools to diagnose a device: the default browser on the device's web interface,
 * an FTP client or a VNC viewer. Each public method checks its inputs and builds a command-line
 * argument string, with host names stripped of whitespace and quotes. It then passes the
 * executable and arguments to ExecuteCmdCommand. That helper starts the process on a thread-pool
 * task, so every public method returns before the tool is running, and a failure to start shows up
 * only inside that task.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Logging;

using Visualization.App.Model.Diagnosis.Utils;

namespace Visualization.App.Model.Diagnosis.Utils
{
    /// <summary>Defines methods which are used by views using services related to the diagnose functionality.</summary>
    /// <seealso cref="Visualization.App.Model.Diagnosis.Utils.IDiagnoseUtilsModel" />
    public class DiagnoseUtilsModel : IDiagnoseUtilsModel
    {
        /// <summary>
        /// Joined to the Windows system directory to form a full path, so the command does not
        /// depend on the search path.
        /// </summary>
        private const string CALL_DEFAULT_BROWSER_CMD = "rundll32.exe";

        /// <summary>
        /// Starts the default browser with an web interface specified from the diagnose view model.
        /// </summary>
        /// <param name="webInterface">The web interface specified from the diagnose view model.</param>
        public void StartDefaultBrowser(Uri webInterface)
        {
            // rundll32 with url.dll's FileProtocolHandler hands the URL to the program registered
            // for its scheme; the "/sdm" segment is always appended to the given address.
            var args = $"url.dll,FileProtocolHandler {webInterface}/sdm";
            ExecuteCmdCommand($"{System.Environment.SystemDirectory}{Path.DirectorySeparatorChar}{CALL_DEFAULT_BROWSER_CMD}", args);
        }

        /// <summary>Launches a the predefined ftp client with a given path and target ftp server.</summary>
        /// <param name="pathToFilezilla">The path to the FileZilla executable.</param>
        /// <param name="targetFtpServer">The host address of the target ftp-server.</param>
        /// <param name="localPath">The path to the local folder that contains data to upload.</param>
        /// <exception cref="ArgumentNullException">
        /// The specified connection file (<paramref name="pathToFilezilla"/>) must not be null.
        /// or
        /// The specified target folder (<paramref name="targetFtpServer"/>) must not be null.
        /// </exception>
        /// <exception cref="System.IO.FileNotFoundException">The specified connection file doesn't exist.</exception>
        public void StartFTPClient(string pathToFilezilla, string targetFtpServer, string localPath = null)
        {
            // Both arguments are checked for null before the file-existence check, so null gives
            // ArgumentNullException and a missing executable gives FileNotFoundException.
            if (pathToFilezilla == null)
            {
                throw new ArgumentNullException(nameof(pathToFilezilla));
            }
            if (targetFtpServer == null)
            {
                throw new ArgumentNullException(nameof(targetFtpServer));
            }

            if (File.Exists(pathToFilezilla)) // the file to execute exists
            {
                var fileZillaArgs = new StringBuilder();
                fileZillaArgs.Append("-l ask ftp://" + SanitizeHost(targetFtpServer) + "/");
                // A local folder is passed only when it is given and exists; otherwise the client
                // starts with the server address alone and no error is raised.
                if ((localPath != null) && Directory.Exists(localPath))
                {
                    fileZillaArgs.Append(" -a ");
                    fileZillaArgs.Append(EscapeArgument(localPath));
                }

                ExecuteCmdCommand(pathToFilezilla, fileZillaArgs.ToString());
            }
            else
            {
                throw new FileNotFoundException("File " + pathToFilezilla + " does not exist!");
            }
        }

        /// <summary>Launches a the predefined VNC viewer with a given path and target host.</summary>
        /// <param name="pathToVnc">The path to the TightVNC executable.</param>
        /// <param name="host">The host to connect to.</param>
        /// <exception cref="ArgumentNullException">
        /// The specified viewer file (<paramref name="pathToVnc"/>) must not be null.
        /// or
        /// The specified host (<paramref name="host"/>) must not be null.
        /// </exception>
        /// <exception cref="System.IO.FileNotFoundException">The specified viewer file doesn't exist.</exception>
        public void StartVNCViewer(string pathToVnc, string host)
        {
            // Unlike StartFTPClient, the host is checked before the executable path.
            if (host == null)
            {
                throw new ArgumentNullException(nameof(host));
            }
            if (pathToVnc == null)
            {
                throw new ArgumentNullException(nameof(pathToVnc));
            }

            if (File.Exists(pathToVnc)) // the file to execute exists
            {
                // Example: host "box1" gives the arguments " -FullColour box1".
                var tightVNCargs = " -FullColour ";
                tightVNCargs += SanitizeHost(host);

                ExecuteCmdCommand(pathToVnc, tightVNCargs);
            }
            else
            {
                throw new FileNotFoundException("File " + pathToVnc + " does not exist!");
            }
        }

        private static string EscapeArgument(string arg)
        {
            // Basically we need to escape each directory with double quotes (e.g. /"C:\Temp/" ) but we must not place double quotes at the end since FTP will then crash!
            if (arg.Contains("\\"))
            {
                // Windows paths are quoted as a whole; trailing backslashes are doubled so they do not escape the closing quote.
                return "\"" + Regex.Replace(arg, @"(\\+)$", "$1$1") + "\"";
            }
            arg = Regex.Replace(arg, @"/([^/]+)", @"/""$1""");

            return arg;
        }

        // a host name never contains whitespace or quotes, so they are dropped to keep it a single argument
        private static string SanitizeHost(string host)
        {
            // Removes every whitespace character and double quote, e.g. " box 1 " becomes "box1".
            return Regex.Replace(host, @"[\s""]", string.Empty);
        }

        private void ExecuteCmdCommand(string command, string arguments)
        {
            Task.Run(() => {
                try
                {
                using (Process process = new Process())
                {

                    var startInfo = new ProcessStartInfo
                    {
                        WindowStyle = ProcessWindowStyle.Maximized,
                        FileName = command,
                        Arguments = arguments,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                    };
                    process.StartInfo = startInfo;

                    Logger.Default().Info($"starting {command} with arguments {arguments}");

                    // Start returns whether a new process was started; disposing the Process
                    // object at the end of the using block releases its handle without ending the
                    // started program.
                    var result = process.Start();

                    Logger.Default().Info($"{command} with arguments {arguments} returned {result}");
                }
                }
                catch (Exception ex)
                {
                    Logger.Default().Info($"failed to start {command} with arguments {arguments}: {ex}");
                }
            } );
        }
    }
}
