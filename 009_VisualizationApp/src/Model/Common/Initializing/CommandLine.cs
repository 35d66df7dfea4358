/*
 * Turns the program's startup arguments into a CommandLineArguments object and prints help or
 * warnings to the console. ParseArguments walks the array once. CleanArgument normalizes each
 * switch, GetArgumentValues gathers the values after it and advances the shared loop index past
 * them, and ParseArgument applies the switch to a CommandLineArgumentsBuilder whose Build call
 * yields the result. The help switch stops parsing and ends the process after logging is flushed.
 * Any exception is logged with credential values masked and yields null, and on Windows the parent
 * console is attached only for the duration of parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Visualization.App.Model.Common.Initializing
{
    internal static class CommandLine
    {
        #region Constants

        /// <summary>
        /// Passed to AttachConsole to select the console of the parent process instead of a
        /// specific process ID.
        /// </summary>
        private const int ATTACH_PARENT_PROCESS = -1;

        private const string CLI_ARG_HELP_SHORT = "?";
        private const string CLI_ARG_HELP_LONG = "--help";
        private const string CLI_ARG_AUTOSTART_SHORT = "-a";
        /// <summary>
        /// The only switch constant visible outside this class.
        /// </summary>
        public const string CLI_ARG_AUTOSTART_LONG = "--autostart";
        private const string CLI_ARG_ENTRY_ID_SHORT = "-e";
        private const string CLI_ARG_ENTRY_ID_LONG = "--entry-id";
        private const string CLI_ARG_CONNECTION_MODE_SHORT = "-m";
        private const string CLI_ARG_CONNECTION_MODE_LONG = "--mode";
        private const string CLI_ARG_CONNECTION_MODE_REST = "rest";
        private const string CLI_ARG_CONNECTION_MODE_SERIAL = "serial";
        private const string CLI_ARG_CONNECTION_MODE_SERIAL_NETWORK = "serial-network";
        private const string CLI_ARG_CONNECTION_CONTROLLER_TYPE_SHORT = "-t";
        private const string CLI_ARG_CONNECTION_CONTROLLER_TYPE_LONG = "--type";
        private const string CLI_ARG_CONNECTION_CONTROLLER_TYPE_NXG = "nxg";
        private const string CLI_ARG_CONNECTION_CONTROLLER_TYPE_SPS4000 = "sps";
        private const string CLI_ARG_CONNECTION_CONTROLLER_TYPE_LTC3200 = "ltc";
        private const string CLI_ARG_IP_HOSTNAME_SHORT = "-h";
        private const string CLI_ARG_IP_HOSTNAME_LONG = "--host";
        private const string CLI_ARG_PORT_SHORT = "-p";
        private const string CLI_ARG_PORT_LONG = "--port";
        private const string CLI_ARG_AUTH_USER_CODE_SHORT = "-c";
        private const string CLI_ARG_AUTH_USER_CODE_LONG = "--code";
        private const string CLI_ARG_AUTH_USER_PASSWORD_SHORT = "-u";
        private const string CLI_ARG_AUTH_USER_PASSWORD_LONG = "--user";
        private const string CLI_ARG_AUTH_LICENSE_SHORT = "-l";
        private const string CLI_ARG_AUTH_LICENSE_LONG = "--license";

        // [Development-Only] Connect to development stubs
        private const string CLI_ARG_DEV_STUB_SHORT = "-d";
        private const string CLI_ARG_DEV_STUB_LONG = "--dev-stub";

        #endregion

        #region Nested Types

        /// <summary>
        /// One row of the help table: both accepted spellings of a switch, an example of its values
        /// and a description. PrintCliHelp sizes its columns from these strings.
        /// </summary>
        private readonly struct ArgumentInfo
        {
            public readonly string ShortArg;
            public readonly string LongArg;
            public readonly string Usage;
            public readonly string Purpose;
            public ArgumentInfo(string shortArg, string longArg, string usage, string purpose)
            {
                ShortArg = shortArg;
                LongArg = longArg;
                Usage = usage;
                Purpose = purpose;
            }
        }

        #endregion

        #region Member Functions

        #region Console

        /// <summary>
        /// Win32 console calls used so that this process's console output reaches the terminal that
        /// launched it.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int dwProcessId);

        [DllImport("kernel32.dll")]
        private static extern bool FreeConsole();

        #endregion

        /// <summary>
        /// Gets a list of all supported arguments.
        /// </summary>
        private static IReadOnlyList<ArgumentInfo> GetSupportedArguments()
        {
            // This list only feeds the help output, while parsing matches the switch constants in
            // ParseArgument. A new switch therefore needs an entry in both places to be both
            // accepted and documented. The -d/--dev-stub switch has no entry here, so help does
            // not list it.
            return new List<ArgumentInfo>
            {
                new ArgumentInfo(
                    CLI_ARG_HELP_SHORT,
                    CLI_ARG_HELP_LONG,
                    "",
                    "List all supported arguments and how they can be used."),

                new ArgumentInfo(
                    CLI_ARG_AUTOSTART_SHORT,
                    CLI_ARG_AUTOSTART_LONG,
                    "",
                    "Try to establish all connections that are configured as autostart entries in the settings."),

                new ArgumentInfo(
                    CLI_ARG_ENTRY_ID_SHORT,
                    CLI_ARG_ENTRY_ID_LONG,
                    "--entry-id '<id>'",
                    "Try to establish a connection from the connection entry (local database) with the given ID."),

                new ArgumentInfo(
                    CLI_ARG_CONNECTION_MODE_SHORT,
                    CLI_ARG_CONNECTION_MODE_LONG,
                    "--mode '<rest|serial|serial-network>'",
                    "Specifies the mode and communication protocol to use."),

                new ArgumentInfo(
                    CLI_ARG_CONNECTION_CONTROLLER_TYPE_SHORT,
                    CLI_ARG_CONNECTION_CONTROLLER_TYPE_LONG,
                    "--type '<nxg|sps|ltc>'",
                    "Specifies which controller type to connect. This is used for verification of the connection arguments and to configure the parser for legacy protocols."),

                new ArgumentInfo(
                    CLI_ARG_IP_HOSTNAME_SHORT,
                    CLI_ARG_IP_HOSTNAME_LONG,
                    "--host '<IP|Hostname>'",
                    "Specifies the IP or hostname to connect to."),

                new ArgumentInfo(
                    CLI_ARG_PORT_SHORT,
                    CLI_ARG_PORT_LONG,
                    "--port '<port>'",
                    "Specifies the network or COM port to use."),

                new ArgumentInfo(
                    CLI_ARG_AUTH_USER_CODE_SHORT,
                    CLI_ARG_AUTH_USER_CODE_LONG,
                    "--code '<code>'",
                    "User code to use for authentication."),

                new ArgumentInfo(
                    CLI_ARG_AUTH_USER_PASSWORD_SHORT,
                    CLI_ARG_AUTH_USER_PASSWORD_LONG,
                    "--user '<username>' '<password>'",
                    "Username and password combination to use for authentication."),

                new ArgumentInfo(
                    CLI_ARG_AUTH_LICENSE_SHORT,
                    CLI_ARG_AUTH_LICENSE_LONG,
                    "--license '<path>'",
                    "Specifies the license file path to use for authentication."),
            };
        }

        /// <summary>
        /// Returns null when there are no arguments or when parsing throws. With help the process
        /// exits from the finally block before any value is returned. Otherwise it returns the
        /// built arguments, even if no switch was recognised.
        /// </summary>
        public static CommandLineArguments? ParseArguments(string[] args)
        {
            // Declared outside the try so the finally block can read both flags.
            bool attachedToConsole = false;
            bool appExitRequested = false;
            try
            {
                if (args == null || args.Length == 0)
                    return null;    // abort if no arguments

                var builder = new CommandLineArgumentsBuilder();

                // The short-circuit keeps the Win32 call off other platforms. The flag is true
                // only when attaching succeeded, which keeps the FreeConsole call in finally
                // balanced.
                attachedToConsole = OperatingSystem.IsWindows() && AttachConsole(ATTACH_PARENT_PROCESS); // attach to console process (even if there is none)

                for (int i = 0; i < args.Length; i++)
                {
                    string argument = CleanArgument(args[i]);
                    // This call may advance i past the values it consumes, so the loop's own i++
                    // lands on the next switch. Example: for -u bob pw -a at i = 0, it returns bob
                    // and pw and sets i to 2, and the next iteration reads -a.
                    string[] argumentValues = GetArgumentValues(args, ref i);
                    ParseArgument(argument, argumentValues, builder, out bool abortRequested);

                    if (abortRequested)
                    {
                        // Set before returning so that the finally block flushes logging and exits
                        // the process.
                        appExitRequested = true;
                        return null; // abort if help is requested
                    }
                }

                return builder.Build();
            }
            catch (Exception ex)
            {
                var sb = new StringBuilder();
                sb.Append("Failed to parse command line parameters.");
                if (args != null)
                {
                    sb.AppendLine(" Arguments: ");
                    // Rebuilds the argument list for the log entry. A value is masked when the
                    // token before it is -c/--code or the token two before it is -u/--user. This
                    // hides the user code and the second value after --user, which is the
                    // password.
                    for (int i = 0; i < args.Length; ++i)
                    {
                        string? previous = i > 0 ? CleanArgument(args[i - 1]) : null;
                        string? beforePrevious = i > 1 ? CleanArgument(args[i - 2]) : null;
                        bool isSecret = previous == CLI_ARG_AUTH_USER_CODE_SHORT || previous == CLI_ARG_AUTH_USER_CODE_LONG ||
                                        beforePrevious == CLI_ARG_AUTH_USER_PASSWORD_SHORT || beforePrevious == CLI_ARG_AUTH_USER_PASSWORD_LONG;
                        sb.AppendLine($"[{i}] {(isSecret ? "***" : args[i])}");
                    }
                }
                Logging.Logger.Default().Error(sb.ToString(), ex);
                // Parsing errors are not rethrown: the caller gets null and the user gets a hint
                // on the console.
                Console.WriteLine("Failed to parse command line arguments. Use ? or --help to get a list of supported arguments.");
            }

            finally
            {
                // Runs on every exit path, including the early returns inside the try.
                if (attachedToConsole)
                {
                    try
                    {
                        FreeConsole(); // detach from console process
                    }
                    catch (Exception ex)
                    {
                        Logging.Logger.Default().Error("Failed to detach from console", ex);
                    }
                }

                if (appExitRequested)
                {
                    // Logging is flushed and closed first so that buffered entries are written
                    // before Environment.Exit ends the process. Because of the exit, the return
                    // after this block is never reached on the help path.
                    Logging.Logger.FlushAndCloseBufferedFileAppender();
                    Environment.Exit(0); // exit the application when requested using --help
                }
            }
            return null;
        }

        /// <summary>
        /// Applies one switch and its values to the builder. A known switch whose values are
        /// missing or fail to parse reaches a break and is ignored without any message. Only tokens
        /// that match no case print and log a warning. Setters overwrite, so when a switch appears
        /// twice the later one wins, and only the help switch sets abortRequested.
        /// </summary>
        private static void ParseArgument(string argument,
                                          string[] argumentValues,
                                          CommandLineArgumentsBuilder parsedArgumentsBuilder,
                                          out bool abortRequested)
        {
            abortRequested = false;
            // Covers null from CleanArgument and tokens that were only spaces or an empty quoted
            // pair.
            if (string.IsNullOrWhiteSpace(argument))
                return;

            switch (argument)
            {
                case CLI_ARG_HELP_SHORT: case CLI_ARG_HELP_LONG:
                    PrintCliHelp();
                    abortRequested = true;
                    return;

                case CLI_ARG_AUTH_LICENSE_SHORT: case CLI_ARG_AUTH_LICENSE_LONG:
                    if (argumentValues != null && argumentValues.Length > 0)
                    {
                        parsedArgumentsBuilder.SetLoginLicenseFilePath(argumentValues[0]);
                        return;
                    }
                    break;

                case CLI_ARG_AUTOSTART_SHORT: case CLI_ARG_AUTOSTART_LONG:
                    parsedArgumentsBuilder.SetIsAutostart(true);
                    return;

                case CLI_ARG_ENTRY_ID_SHORT: case CLI_ARG_ENTRY_ID_LONG:
                    // The entry ID must parse as a long; --entry-id abc, for example, is ignored
                    // and no ID is set.
                    if (argumentValues != null && argumentValues.Length > 0 && long.TryParse(argumentValues[0], out long id))
                    {
                        parsedArgumentsBuilder.SetConnectEntryId(id);
                        return;
                    }
                    break;

                case CLI_ARG_CONNECTION_MODE_SHORT: case CLI_ARG_CONNECTION_MODE_LONG:
                    if (argumentValues != null && argumentValues.Length > 0)
                    {
                        var mode = argumentValues[0];
                        // Mode names compare case-insensitively, so REST and Rest both select
                        // Rest; any other value leaves the mode unchanged.
                        if (CLI_ARG_CONNECTION_MODE_REST.Equals(mode, StringComparison.OrdinalIgnoreCase))
                        {
                            parsedArgumentsBuilder.SetConnectMode(ConnectionModeEnum.Rest);
                            return;
                        }
                        else if (CLI_ARG_CONNECTION_MODE_SERIAL_NETWORK.Equals(mode, StringComparison.OrdinalIgnoreCase))
                        {
                            parsedArgumentsBuilder.SetConnectMode(ConnectionModeEnum.SerialOverEthernet);
                            return;
                        }
                        else if (CLI_ARG_CONNECTION_MODE_SERIAL.Equals(mode, StringComparison.OrdinalIgnoreCase))
                        {
                            parsedArgumentsBuilder.SetConnectMode(ConnectionModeEnum.Serial);
                            return;
                        }
                    }
                    break;

                case CLI_ARG_CONNECTION_CONTROLLER_TYPE_SHORT: case CLI_ARG_CONNECTION_CONTROLLER_TYPE_LONG:
                    if (argumentValues != null && argumentValues.Length > 0)
                    {
                        var type = argumentValues[0];
                        if (CLI_ARG_CONNECTION_CONTROLLER_TYPE_NXG.Equals(type, StringComparison.OrdinalIgnoreCase))
                        {
                            parsedArgumentsBuilder.SetControllerType(ControllerTypeEnum.Nxg);
                            return;
                        }
                        else if (CLI_ARG_CONNECTION_CONTROLLER_TYPE_SPS4000.Equals(type, StringComparison.OrdinalIgnoreCase))
                        {
                            parsedArgumentsBuilder.SetControllerType(ControllerTypeEnum.Sps4000);
                            return;
                        }
                        else if (CLI_ARG_CONNECTION_CONTROLLER_TYPE_LTC3200.Equals(type, StringComparison.OrdinalIgnoreCase))
                        {
                            parsedArgumentsBuilder.SetControllerType(ControllerTypeEnum.Ltc3200);
                            return;
                        }
                    }
                    break;

                case CLI_ARG_IP_HOSTNAME_SHORT: case CLI_ARG_IP_HOSTNAME_LONG:
                    if (argumentValues != null && argumentValues.Length > 0)
                    {
                        parsedArgumentsBuilder.SetIpOrHostname(argumentValues[0]);
                        return;
                    }
                    break;

                case CLI_ARG_PORT_SHORT: case CLI_ARG_PORT_LONG:
                    if (argumentValues != null && argumentValues.Length > 0)
                    {
                        // Kept as text because its meaning depends on the mode, which may appear
                        // later on the command line. Build decides whether it is a COM port name
                        // or a numeric network port.
                        parsedArgumentsBuilder.SetPort(argumentValues[0]);
                        return;
                    }
                    break;

                case CLI_ARG_AUTH_USER_CODE_SHORT: case CLI_ARG_AUTH_USER_CODE_LONG:
                    // The user code must parse as an int. A non-numeric code is dropped, which
                    // later makes HasValidConnectionParameters fail for the controller types that
                    // need a code.
                    if (argumentValues != null && argumentValues.Length > 0 && int.TryParse(argumentValues[0], out int userCode))
                    {
                        parsedArgumentsBuilder.SetLoginUserCode(userCode);
                        return;
                    }
                    break;

                case CLI_ARG_AUTH_USER_PASSWORD_SHORT: case CLI_ARG_AUTH_USER_PASSWORD_LONG:
                    // Needs at least two values: the first is the user name and the second is the
                    // password. Further values are ignored, and a single value sets neither.
                    if (argumentValues != null && argumentValues.Length > 1)
                    {
                        string username = argumentValues[0];
                        string password = argumentValues[1];
                        parsedArgumentsBuilder.SetLoginUserName(username);
                        parsedArgumentsBuilder.SetLoginUserPassword(password);
                        return;
                    }
                    break;

                case CLI_ARG_DEV_STUB_SHORT: case CLI_ARG_DEV_STUB_LONG:
                    {
                        // TryParse writes 0 to port when it fails, so the value is reset to 1. The
                        // offset is also 1 when no value follows the switch.
                        int port = 1;
                        if (argumentValues != null && argumentValues.Length > 0)
                        {
                            if (!int.TryParse(argumentValues[0], out port))
                                port = 1;
                        }
                        parsedArgumentsBuilder.AutoConnectDevelopmentStubs(port);
                        return;
                    }

                default:
                    // Parsing continues after an unknown switch. Any values after it were already
                    // consumed by GetArgumentValues and are discarded with it.
                    var message = "Unknown command line parameter '" + argument + "'.\r\nUse ? or --help to get a list of supported arguments.";
                    Console.WriteLine(message);
                    Logging.Logger.Default().Warn(message);
                    break;
            }
        }

        /// <summary>
        /// Strips one pair of matching outer quotes, single or double, and then leading and
        /// trailing space characters (not tabs). Example: ' -a ' wrapped in single quotes becomes
        /// -a. A lone quote character is left as it is because of the length check, and null stays
        /// null.
        /// </summary>
        private static string? CleanArgument(string arg)
        {
            if (arg == null)
                return null;

            if (arg.Length > 1)
            {
                if ((arg.StartsWith('"') && arg.EndsWith('"')) ||
                    (arg.StartsWith('\'') && arg.EndsWith('\'')))
                {
                    arg = arg.Remove(arg.Length - 1, 1).Remove(0, 1);
                }
            }

            arg = arg.TrimStart(' ');
            arg = arg.TrimEnd(' ');
            return arg;
        }

        /// <summary>
        /// Collects the tokens after position i up to the next unquoted token that starts with '-',
        /// so a value such as a negative number or a dash-led password must be quoted to be kept.
        /// Returns null when nothing follows or nothing was collected. Otherwise it moves i forward
        /// by the number of values collected.
        /// </summary>
        private static string[]? GetArgumentValues(string[] args, ref int i)
        {
            // check if arguments are available after the current value
            if (args == null || i + 1 > args.Length - 1)
                return null;

            bool hasValues = false;
            var values = new List<string>();
            for (int j = i + 1; j < args.Length; j++) // "i + 1" is in consecutive value beginning after current value.
            {
                string rawArg = args[j];
                // Quoting is checked on the raw token because CleanArgument removes the very
                // quotes that let a dash-led value through.
                bool isQuotedArgument =
                    rawArg != null &&
                    rawArg.Length > 1 &&
                    ((rawArg.StartsWith('"') && rawArg.EndsWith('"')) || (rawArg.StartsWith('\'') && rawArg.EndsWith('\'')));
                string? arg = CleanArgument(rawArg);

                if (arg != null)
                {
                    if (!isQuotedArgument && arg.StartsWith('-'))
                        break; // Stop searching when we find another (not quoted) argument which starts with '-'

                    values.Add(arg);
                    hasValues = true;
                }
            }

            if (hasValues)
            {
                i = i + values.Count; // Move current iteration index to last argument value
                return values.ToArray();
            }

            return null;
        }

        private static void PrintCliHelp()
        {
            // ToString(3) keeps three version fields; when no entry assembly or version is
            // available, only 'Version ' is printed.
            string appVersion = "Version " + (Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "");

            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendLine("Alribex Visualization - " + appVersion);
            sb.AppendLine();
            sb.AppendLine("If connections parameters are specified, the following parameters need to be set:");
            sb.AppendLine("1. -m or --mode");
            sb.AppendLine("2. -t or --type");
            sb.AppendLine("3. -c or --code (SPS4000 or LTC3200 controllers).");
            sb.AppendLine("   -u or --user (NXG controllers).");
            sb.AppendLine("   -l or --license (NXG controllers).");
            sb.AppendLine();
            sb.AppendLine("Usage Examples:");
            sb.AppendLine("--mode serial --type ltc --port <port> --code <code>");
            sb.AppendLine("--mode serial-network --port <port> --host <ip-address|hostname> --type sps --code <code>");
            sb.AppendLine("--mode rest --port <port> --host <ip-address|hostname> --type nxg --user <username> <password>");
            sb.AppendLine();
            sb.AppendLine();

            var supportedArgs = GetSupportedArguments();
            // Each of these three widths is the longest string in its column across
            // GetSupportedArguments.
            int paramShortestLength = supportedArgs.Select(x => x.ShortArg.Length).Max();
            int paramLongestLength = supportedArgs.Select(x => x.LongArg.Length).Max();
            int usageLongestLength = supportedArgs.Select(x => x.Usage.Length).Max();

            sb.AppendLine("The following command line parameters are supported:");
            sb.AppendLine();
            sb.Append("Argument");
            // Header padding lines Usage up with the rows, which print the short switch, its
            // padding, four spaces, the long switch, its padding and four spaces. Example: with a
            // widest short switch of 2 and a widest long switch of 11 (--autostart), 'Argument' (8
            // chars) gets 13 spaces. That puts Usage at column 21 = 2 + 4 + 11 + 4.
            var requiredNumberOfSpaces = (paramShortestLength + paramLongestLength) - ("Argument").Length + 8;
            if (requiredNumberOfSpaces > 0) sb.Append(' ', requiredNumberOfSpaces);
            sb.Append("Usage");
            // The same rule places Description: the widest usage text plus a four-space gap.
            requiredNumberOfSpaces = usageLongestLength - ("Usage").Length + 4;
            if (requiredNumberOfSpaces > 0) sb.Append(' ', requiredNumberOfSpaces);
            sb.AppendLine("Description");
            // The header is written on its own, and the builder is then cleared and reused for
            // each row.
            Console.WriteLine(sb.ToString());

            foreach (var argInfo in supportedArgs)
            {
                sb.Clear();
                sb.Append(argInfo.ShortArg);
                // Pads each cell to its column width; a value already at that width gets no
                // padding.
                int eachEleWidth = argInfo.ShortArg.Length is int length1 && length1 < paramShortestLength ? paramShortestLength - length1 : 0; sb.Append(' ', eachEleWidth);
                sb.Append(' ', 4);
                sb.Append(argInfo.LongArg);
                eachEleWidth = argInfo.LongArg.Length is int length2 && length2 < paramLongestLength ? paramLongestLength - length2 : 0;
                sb.Append(' ', eachEleWidth);
                sb.Append(' ', 4);
                sb.Append(argInfo.Usage);
                eachEleWidth = argInfo.Usage.Length is int length3 && length3 < usageLongestLength ? usageLongestLength - length3 : 0;
                sb.Append(' ', eachEleWidth);
                sb.Append(' ', 4);
                sb.Append(argInfo.Purpose);
                Console.WriteLine(sb.ToString());
            }
        }

        #endregion
    }
}
