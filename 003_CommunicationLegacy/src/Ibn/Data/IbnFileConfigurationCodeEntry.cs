using System.Text;

namespace Communication.Legacy.Ibn.Data
{
	/// <summary>
	/// A row of the [CONFIG] section. The code and option are also available as fixed-width hex
	/// strings.
	/// </summary>
	public class IbnFileConfigurationCodeEntry : IbnFileMenuEntry
	{
		/// <summary>
		/// Gets or sets the configuration group to which this code belongs (like "Group01").
		/// </summary>
		public string ConfigurationGroup { get; set; }

		/// <summary>
		/// Gets or sets the configuration code's value.
		/// </summary>
		public long ConfigurationCode { get; set; }

		/// <summary>
		/// Lowercase, zero-padded to eight digits, for example 255 becomes "0x000000ff". A negative
		/// value yields sixteen digits.
		/// </summary>
		public string ConfigurationCodeHex => $"0x{ConfigurationCode:x8}";

		/// <summary>
		/// Gets or sets the option that has been selected for the code.
		/// </summary>
		public long OptionCode { get; set; }

		public string OptionCodeHex => $"0x{OptionCode:x8}";

		/// <summary>
		/// Gets or sets the text displayed as info description in the Planungstool.
		/// </summary>
		public string InfoText { get; set; }

		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			builder.Append("IbnFileConfigurationCodeEntry");
			builder.Append("{ ");
			builder.Append("Caption").Append("=").AppendLine(Caption);
			builder.Append("ConfigurationGroup").Append("=").AppendLine(ConfigurationGroup);
			builder.Append("ConfigurationCode").Append("=").AppendLine(ConfigurationCodeHex);
			builder.Append("OptionCode").Append("=").AppendLine(OptionCodeHex);
			builder.Append("InfoText").Append("=").AppendLine(InfoText);
			builder.AppendLine(" }");
			return builder.ToString();
		}
	}
}
