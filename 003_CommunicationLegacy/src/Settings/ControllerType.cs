using Common;

namespace Communication.Legacy.Settings
{
    /// <summary>
    /// Names of the legacy controller generations as the controller types they connect as.
    /// </summary>
    public static class ControllerType
    {
        /// <summary>
        /// The LTC generation, whose error log carries no info entries (they are reported as
        /// warnings).
        /// </summary>
        public const BoilerControllerType e2 = BoilerControllerType.Ltc3200;
    }
}
