using System.Text;

namespace Communication.Legacy.Ibn.Data
{
	/// <summary>
	/// Represents a basic data container from the IBN file.
	/// </summary>
	public class IbnFileMenuEntry
	{
		/// <summary>
		/// Gets or sets the caption which is on the left side of the table in the Planungstool.
		/// The caption can be empty, in this case the value caption is given.
		/// </summary>
		public string Caption { get; set; }

		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			builder.Append("IbnFileMenuEntry");
			builder.Append("{ ");
			// Uses Append, not AppendLine, so the closing brace stays on the caption's line,
			// unlike the derived types.
			builder.Append("Caption").Append("=").Append(Caption);
			builder.AppendLine(" }");
			return builder.ToString();
		}
	}
}
