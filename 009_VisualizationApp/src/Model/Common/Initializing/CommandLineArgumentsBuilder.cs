/*
 * Accumulates values from ParseArgument one setter at a time and turns them into a
 * CommandLineArguments in Build. Each setter overwrites the previous value and returns the
 * builder, so calls can be chained. Nothing is validated while setting: Build only resolves the
 * port text, and HasValidConnectionParameters on the result judges completeness.
 */
namespace Visualization.App.Model.Common.Initializing
{
    internal class CommandLineArgumentsBuilder
    {
        #region Members

        private bool _IsAutostart;
        private long? _ConnectionEntryId;
        private ConnectionModeEnum _ConnectionMode;
        private ControllerTypeEnum _ControllerType;
        private string? _LicenseFilePath;
        private string? _UserName;
        private string? _UserPassword;
        private int? _UserCode;
        /// <summary>
        /// Raw port text from --port; Build decides its meaning from the connection mode.
        /// </summary>
        private string? _Port;
        private string? _IpOrHostName;

        private int _AutoConnectDevelopmentStubs;

        #endregion

        #region Methods

        public CommandLineArgumentsBuilder SetIsAutostart(bool value)
        {
            _IsAutostart = value;
            return this;
        }

        public CommandLineArgumentsBuilder SetConnectEntryId(long? value)
        {
            _ConnectionEntryId = value;
            return this;
        }

        public CommandLineArgumentsBuilder SetConnectMode(ConnectionModeEnum value)
        {
            _ConnectionMode = value;
            return this;
        }

        public CommandLineArgumentsBuilder SetControllerType(ControllerTypeEnum value)
        {
            _ControllerType = value;
            return this;
        }

        public CommandLineArgumentsBuilder SetLoginUserCode(int value)
        {
            _UserCode = value;
            return this;
        }

        public CommandLineArgumentsBuilder SetLoginUserName(string value)
        {
            _UserName = value;
            return this;
        }

        public CommandLineArgumentsBuilder SetLoginUserPassword(string value)
        {
            _UserPassword = value;
            return this;
        }

        public CommandLineArgumentsBuilder SetLoginLicenseFilePath(string value)
        {
            _LicenseFilePath = value;
            return this;
        }

        public CommandLineArgumentsBuilder SetIpOrHostname(string value)
        {
            _IpOrHostName = value;
            return this;
        }

        public CommandLineArgumentsBuilder SetPort(string value)
        {
            _Port = value;
            return this;
        }

        /// <param name="value">The start port offset for the different development stubs.</param>
        public CommandLineArgumentsBuilder AutoConnectDevelopmentStubs(int value)
        {
            _AutoConnectDevelopmentStubs = value;
            return this;
        }

        /// <summary>
        /// The port is interpreted here, not in SetPort, so the mode may be set before or after
        /// --port. In serial mode the text becomes ComPort unchanged. Otherwise it must parse as a
        /// ushort: 502 gives Port 502, while 70000 or abc leave Port null, which
        /// HasValidConnectionParameters then rejects.
        /// </summary>
        public CommandLineArguments Build()
        {
            string? comPort = null;
            ushort? port = default;

            if (_ConnectionMode == ConnectionModeEnum.Serial)
            {
                comPort = _Port;
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(_Port) && ushort.TryParse(_Port, out ushort parsedPort))
                    port = parsedPort;
            }

            return new CommandLineArguments(_IsAutostart, _ConnectionEntryId, _ConnectionMode,
                                            _ControllerType, _LicenseFilePath, _UserName, _UserPassword,
                                            _UserCode, comPort, _IpOrHostName, port);
        }

        #endregion
    }
}
