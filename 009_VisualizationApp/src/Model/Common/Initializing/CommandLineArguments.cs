/*
 * Holds the final, read-only values of a parsed command line and decides whether they describe a
 * complete direct connection. When built through CommandLineArgumentsBuilder, the raw port text
 * has already been split into ComPort for serial mode or Port for the other modes.
 * HasValidConnectionParameters first checks the controller type against the mode and credentials.
 * It then checks the address fields that the mode needs.
 */
namespace Visualization.App.Model.Common.Initializing
{
    internal class CommandLineArguments
    {
        #region Properties

        public bool IsAutostart { get; }

        public long? ConnectionEntryId { get; }
        public ConnectionModeEnum ConnectionMode { get; }
        public ControllerTypeEnum ControllerType { get; }

        public string? LoginLicenseFilePath { get;  }
        public int? LoginUserCode { get; }
        public string? LoginUserName { get; }
        public string? LoginUserPassword { get; }
        public string? ComPort { get; }
        public string? IpOrHostName { get; }
        public ushort? Port { get; }

        #endregion

        #region Constructors

        public CommandLineArguments(bool isAutostart,
                                    long? connectionEntryId,
                                    ConnectionModeEnum connectionMode,
                                    ControllerTypeEnum controllerType,
                                    string? loginLicenseFilePath,
                                    string? loginUserName,
                                    string? loginUserPassword,
                                    int? loginUserCode,
                                    string? comPort,
                                    string? ipOrHostName,
                                    ushort? port)
        {
            IsAutostart = isAutostart;
            ConnectionEntryId = connectionEntryId;
            ConnectionMode = connectionMode;
            ControllerType = controllerType;
            LoginLicenseFilePath = loginLicenseFilePath;
            LoginUserCode = loginUserCode;
            LoginUserName = loginUserName;
            LoginUserPassword = loginUserPassword;
            ComPort = comPort;
            IpOrHostName = ipOrHostName;
            Port = port;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns true only when every rule for the chosen type and mode holds. LTC3200 needs
        /// serial or serial-over-network plus a user code. SPS4000 needs serial-over-network plus a
        /// user code, and NXG needs REST plus a license path or both a user name and a password;
        /// any other type fails. Serial then needs ComPort, while the other two modes need a host
        /// and a port. Example: --mode serial --type ltc --port COM3 --code 1234 passes, but the
        /// same with --type sps fails. IsAutostart and ConnectionEntryId are not checked.
        /// </summary>
        public bool HasValidConnectionParameters()
        {
            if (ConnectionMode == ConnectionModeEnum.Invalid)
                return false;

            switch (ControllerType)
            {
                case ControllerTypeEnum.Ltc3200:
                    if (!(ConnectionMode == ConnectionModeEnum.Serial || ConnectionMode == ConnectionModeEnum.SerialOverEthernet))
                        return false;

                    if (!LoginUserCode.HasValue)
                        return false;

                    break;

                case ControllerTypeEnum.Sps4000:
                    if (ConnectionMode != ConnectionModeEnum.SerialOverEthernet)
                        return false;

                    if (!LoginUserCode.HasValue)
                        return false;

                    break;

                case ControllerTypeEnum.Nxg:
                    if (ConnectionMode != ConnectionModeEnum.Rest)
                        return false;

                    bool isLicenseFile = !string.IsNullOrWhiteSpace(LoginLicenseFilePath);
                    // Both the name and the password must be non-blank; either one alone does not
                    // count.
                    bool isUsernameAndPassword = !(string.IsNullOrWhiteSpace(LoginUserName) || string.IsNullOrWhiteSpace(LoginUserPassword));

                    if (!(isLicenseFile || isUsernameAndPassword))
                        return false;

                    break;

                default: return false;
            }

            switch (ConnectionMode)
            {
                case ConnectionModeEnum.Serial:
                    if (string.IsNullOrWhiteSpace(ComPort))
                        return false;
                    break;

                case ConnectionModeEnum.SerialOverEthernet:
                case ConnectionModeEnum.Rest:
                    if ((string.IsNullOrWhiteSpace(IpOrHostName)))
                        return false;

                    if (!Port.HasValue)
                        return false;
                    break;

                default: return false;
            }

            return true;
        }

        public static CommandLineArgumentsBuilder Builder()
            => new CommandLineArgumentsBuilder();

        #endregion
    }
}
