/*
 * Holds one entry of a menu list reply: its position and Next flag, display type and image,
 * levels, configuration and option codes, permission, parameter and info ids, and caption. As a
 * value type, it is changed through the two Rewrite methods, which return a copy with one field
 * replaced and leave the original as it was. Equality and hashing leave out ListIndex and Next, so
 * the same entry found at two positions compares equal.
 */
using System;
using System.Text;
using Common.Util;

namespace Communication.Legacy.ProtocolImpl
{
    /// <summary>
    /// Reflects the entries of a Menu List reply
    /// </summary>
    [Serializable]
    internal struct MenuListEntryReply : IListEntry, IEquatable<MenuListEntryReply>
    {
        public short ListIndex;
        public NextEntry Next;

        public MenuEntryDisplayType DisplayType;
        public byte ImageId;

        public short CurrentLevel;
        public short NextLevel;

        public byte ConfigurationGroup;
        public uint ConfigurationCode;
        public uint OptionSet;
        public uint OptionAnd;
        public uint OptionClear;

        public Permission Permission;

        public short ParamId;
        public short InfoId;

        public string Caption;

        /// <summary>
        /// True only when Next equals NextEntry.Yes.
        /// </summary>
        public bool HasFurtherEntries()
        {
            return Next == NextEntry.Yes;
        }

        /// <summary>
        /// Copies every field except DisplayType, which takes overrideType; both Rewrite methods
        /// list every field explicitly, so a field added to the struct must be added to each of
        /// them.
        /// </summary>
        public MenuListEntryReply RewriteDisplayType(MenuEntryDisplayType overrideType)
        {
            return new MenuListEntryReply
                   {
                       ListIndex = ListIndex,
                       Next = Next,

                       DisplayType = overrideType,
                       ImageId = ImageId,

                       CurrentLevel = CurrentLevel,
                       NextLevel = NextLevel,

                       ConfigurationGroup = ConfigurationGroup,
                       ConfigurationCode = ConfigurationCode,
                       OptionSet = OptionSet,
                       OptionAnd = OptionAnd,
                       OptionClear = OptionClear,

                       Permission = Permission,

                       ParamId = ParamId,
                       InfoId = InfoId,

                       Caption = Caption
                   };
        }

        /// <summary>
        /// The same copy as RewriteDisplayType, with only Permission replaced.
        /// </summary>
        public MenuListEntryReply RewritePermission(Permission newPermission)
        {
            return new MenuListEntryReply
                   {
                       ListIndex = ListIndex,
                       Next = Next,

                       DisplayType = DisplayType,
                       ImageId = ImageId,

                       CurrentLevel = CurrentLevel,
                       NextLevel = NextLevel,

                       ConfigurationGroup = ConfigurationGroup,
                       ConfigurationCode = ConfigurationCode,
                       OptionSet = OptionSet,
                       OptionAnd = OptionAnd,
                       OptionClear = OptionClear,

                       Permission = newPermission,

                       ParamId = ParamId,
                       InfoId = InfoId,

                       Caption = Caption
                   };
        }

        /// <inheritdoc />
        public bool Equals(MenuListEntryReply other)
        {
            // Caption is compared with the string == operator, which compares ordinally; ListIndex
            // and Next do not take part.
            return DisplayType == other.DisplayType && ImageId == other.ImageId && CurrentLevel == other.CurrentLevel && NextLevel == other.NextLevel && ConfigurationGroup == other.ConfigurationGroup && ConfigurationCode == other.ConfigurationCode && OptionSet == other.OptionSet && OptionAnd == other.OptionAnd && OptionClear == other.OptionClear && Permission == other.Permission && ParamId == other.ParamId && InfoId == other.InfoId && Caption == other.Caption;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (obj is MenuListEntryReply entryReply)
            {
                return Equals(entryReply);
            }

            return false;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Adds the same fields that Equals compares, with the enums cast to int, so equal
            // entries always get the same hash.
            var hashCode = new HashCode();
            hashCode.Add((int) DisplayType);
            hashCode.Add(ImageId);
            hashCode.Add(CurrentLevel);
            hashCode.Add(NextLevel);
            hashCode.Add(ConfigurationGroup);
            hashCode.Add(ConfigurationCode);
            hashCode.Add(OptionSet);
            hashCode.Add(OptionAnd);
            hashCode.Add(OptionClear);
            hashCode.Add((int)Permission);
            hashCode.Add(ParamId);
            hashCode.Add(InfoId);
            hashCode.Add(Caption);

            return hashCode.ToHashCode();
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // Prints one field per line, showing DisplayType as hex plus decimal and Permission as
            // hex plus name; Next and ImageId are not printed.
            var builder = new StringBuilder();

            builder.AppendLine("MenuListEntry {");
            builder.AppendLine("Caption=" + Caption);
            builder.AppendLine("ListIndex=" + ListIndex);
            builder.AppendLine("ParamID=" + ParamId);
            builder.AppendLine("DisplayType=" + StringUtils.ToHexString((byte) DisplayType) + "("+((byte)DisplayType)+")");
            builder.AppendLine("CurrentLevel=" + CurrentLevel);
            builder.AppendLine("NextLevel=" + NextLevel);
            builder.AppendLine("Permission=" + StringUtils.ToHexString((byte) Permission) + "(" + Permission + ")");
            builder.AppendLine("ConfigGroup=" + ConfigurationGroup);
            builder.AppendLine("ConfigCode=" + ConfigurationCode);
            builder.AppendLine("OptionSet=" + OptionSet);
            builder.AppendLine("OptionAnd=" + OptionAnd);
            builder.AppendLine("OptionClear=" + OptionClear);
            builder.AppendLine("InfoId=" + InfoId);
            builder.AppendLine("}");

            return builder.ToString();
        }
    }
}
