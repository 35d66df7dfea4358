using Common;

namespace Communication.Common.Data.Configuration
{
    public interface ISystemConfiguration
    {
        /// <summary>
        /// Ibn and Cfg match the IBN and CFG file sources named on Type.
        /// </summary>
        public enum ConfigurationType
        {
            Ibn,
            Cfg,
        }

        /// <summary>
        /// Describes where the configuration is coming from, whether it is from a CFG or a IBN file.
        /// </summary>
        public ConfigurationType Type { get; }

        /// <summary>
        /// Nullable, so a configuration may carry no source controller type.
        /// </summary>
        public BoilerControllerType? SourceControllerType { get; }
    }
}
