using Common;
using Logging;
using System.Collections.Generic;
using Communication.Legacy.ProtocolImpl;
using System.Linq;
using Communication.Common.Api.Requests;
using Permission = Communication.Common.Api.Requests.Permission;
using Communication.Common.Values;

namespace Communication.Legacy.Util
{
    /// <summary>
    /// Stores all information necessary to do partially or fully client specific tree rendering.
    /// </summary>
    // ReSharper disable once RedundantNameQualifier
    internal class VisibilityCheckParams
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VisibilityCheckParams"/> class.
        /// </summary>
        /// <param name="permission">The <see cref="Permission"/> of the client.</param>
        /// <param name="configurationCodes">The list of <see cref="BoilerConfigurationEntry">configuration codes</see> of the client.
        /// These are used for the option menus.</param>
        public VisibilityCheckParams(Permission permission, IReadOnlyList<BoilerConfigurationEntry> configurationCodes)
        {
            // The configuration code list is stored as given. IsComponentValueVisible reads it
            // without a null check whenever an entry's group is not 255.
            Permission = permission;
            ConfigurationCodes = configurationCodes;
        }

        /// <summary>
        /// Gets the <see cref="Common.Api.Requests.Permission"/> of the client.
        /// Used to check the <see cref="IValueDescriptor.ReadPermission"/>.
        /// </summary>
        /// <value>Gets the <see cref="Common.Api.Requests.Permission"/> of the client.</value>
        public Permission Permission
        {
            get;
        }

        /// <summary>
        /// A collection of <see cref="BoilerConfigurationEntry">configuration codes</see> in use by the client.
        /// Used to check the <see cref="ConfigurationInfo"/> of menu entries.
        /// Will always contain at least one entry for the visibility check to succeed,
        /// so the <see cref="BoilerConfigurationEntry.Group"/> of the <see cref="ConfigurationInfo"/> to be checked
        /// always has to match a <see cref="BoilerConfigurationEntry.Group"/> of one element.
        /// </summary>
        /// <value>The <see cref="BoilerConfigurationEntry.Code">configuration code</see> of the client.</value>
        public IReadOnlyList<BoilerConfigurationEntry> ConfigurationCodes
        {
            get;
        }
    }
    /// <summary>
    /// Decides per descriptor whether a client may see it, first by read permission, then by
    /// configuration code and option bitmasks.
    /// </summary>
    internal static class ComponentVisibilityUtil
    {
        /// <summary>
        /// Group 255 and code 0 mark entries that do not depend on any configuration code.
        /// </summary>
        public const int MENU_GROUP_ALWAYS_VISIBLE = 255;
        public const uint MENU_CODE_ALWAYS_VISIBLE = 0x00;

        /// <summary>
        /// Checks whether the <see cref="IValueDescriptor"/> inside an entry is visible or not.
        /// </summary>
        /// <param name="descriptor">The <see cref="IValueDescriptor"/> inside the entry.</param>
        /// <param name="visibilityParams">The visibility checker instance which contains the client-related codes, menus and rights.</param>
        /// <returns>True if the entry is visible in the given mode. Returns false on invalid data.</returns>
        // ReSharper disable once RedundantNameQualifier
        public static bool IsComponentValueVisible(in IValueDescriptor descriptor, VisibilityCheckParams visibilityParams)
        {
            if (descriptor == null)
            {
                Logger.Default().Error("[IsComponentValueVisible] Descriptor was null.");
                return false;
            }
            if (visibilityParams == null)
            {
                Logger.Default().Error("[IsComponentValueVisible] Visibility params was null.");
                return false;
            }

            Permission permission = visibilityParams.Permission;
            IReadOnlyList<BoilerConfigurationEntry> configurationCodes = visibilityParams.ConfigurationCodes;

            // This compares the enum's integer values, so higher numbers mean higher rights.
            if ((int)descriptor.ReadPermission > (int)permission)
            {
                return false;
            }

            ConfigurationInfo menuConf = descriptor.ConfigurationInfo;
            if (menuConf == null)
            {
                Logger.Default().Error("[IsComponentValueVisible] Menu configuration was null.");
                return false;
            }

            // When no code matches the group, an all-ones entry is used. Any code bit and any
            // option bit then match, and any nonzero OptionClear hides the entry.
            var defaultConfigEntry = new BoilerConfigurationEntry
            {
                    Code = uint.MaxValue
                  , Options = uint.MaxValue
                  , Group = MENU_GROUP_ALWAYS_VISIBLE
            };

            var configEntry = defaultConfigEntry;
            if (menuConf.ConfigurationGroup != MENU_GROUP_ALWAYS_VISIBLE &&
                configurationCodes.Any(x => x.Group == menuConf.ConfigurationGroup))
            {
                // With duplicate groups, only the first matching entry is used.
                configEntry = configurationCodes.First(x => x.Group == menuConf.ConfigurationGroup);
            }

            // Code is a bitmask, so any shared bit counts as a match. Example: client 0x06 and
            // menu 0x04 match.
            bool codeMatches = (configEntry.Code & menuConf.ConfigurationCode) != 0x00;

            // OptionSet and OptionAnd each need at least one shared bit unless they are zero, and
            // any shared OptionClear bit hides the entry.
            bool passesVisibilityCheck =
                    (codeMatches || menuConf.ConfigurationCode == 0x00)
                 && ((configEntry.Options & menuConf.OptionSet) > 0x00 || menuConf.OptionSet == 0x00)
                 && ((configEntry.Options & menuConf.OptionAnd) > 0x00 || menuConf.OptionAnd == 0x00)
                 && ((configEntry.Options & menuConf.OptionClear) <= 0x00);

            bool isVisible = passesVisibilityCheck;

            // correct server mode for option menu entries
            if (!passesVisibilityCheck && codeMatches && UniqueIdUtil.TryGetTypeFromUniqueId(descriptor.Id, out MenuEntryDisplayType menuDisplayType) && menuDisplayType == MenuEntryDisplayType.ConfigurationMenu)
            {
                isVisible = true;
            }

            return isVisible;
        }
    }
}
