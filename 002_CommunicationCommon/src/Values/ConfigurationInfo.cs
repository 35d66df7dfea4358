using System;
using System.Linq;
using System.Text;

namespace Communication.Common.Values
{
	/// <summary>
	/// Configuration codes and option masks that decide whether the value is configurable;
	/// immutable once built.
	/// </summary>
	[Serializable]
	internal sealed class ConfigurationInfo
	{
		internal byte ConfigurationGroup { get; }

		internal uint ConfigurationCode { get; }

		internal uint OptionSet { get; }

		internal uint OptionAnd { get; }

		internal uint OptionClear { get; }

		internal ConfigurationInfo(byte configurationGroup, uint configurationCode, uint optionSet, uint optionAnd, uint optionClear)
		{
			ConfigurationGroup = configurationGroup;
			ConfigurationCode = configurationCode;
			OptionSet = optionSet;
			OptionAnd = optionAnd;
			OptionClear = optionClear;
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(nameof(ConfigurationInfo)).AppendLine(": ");
			sb.AppendLine("{ ");
			sb.Append(nameof(ConfigurationGroup)).Append('=').Append(ConfigurationGroup).AppendLine(" ");
			// Codes are printed as eight hex digits, so 255 shows as 0x000000FF.
			sb.Append(nameof(ConfigurationCode)).Append('=').Append($"0x{ConfigurationCode:X8}").AppendLine(" ");
			sb.Append(nameof(OptionSet)).Append('=').Append($"0x{OptionSet:X8}").AppendLine(" ");
			sb.Append(nameof(OptionAnd)).Append('=').Append($"0x{OptionAnd:X8}").AppendLine(" ");
			sb.Append(nameof(OptionClear)).Append('=').Append($"0x{OptionClear:X8}").AppendLine(" ");
			sb.AppendLine("}");
			return sb.ToString();
		}
	}
}
