using System.Text;

namespace Communication.Legacy.Ibn.Data
{
	/// <summary>
	/// An IBN menu entry which also contains a value.
	/// </summary>
	public class IbnFileValueEntry : IbnFileMenuEntry
	{
		// There are two forms of values:
		// Regular: '<Entry>'=<caption of value>
		// With InternalId (used for StringSelection for instance).
		// Which format this entry uses is determined by whether the optional property is set or not.

		/// <summary>
		/// Gets or sets the internal ID of this entry.
		/// </summary>
		public string InternalId { get; set; }

		/// <summary>
		/// Gets or sets the caption of the value.
		/// </summary>
		public string ValueCaption { get; set; }

		/// <summary>
		/// Gets or sets the value that has been set.
		/// </summary>
		public string Value { get; set; }

		/// <summary>
		/// Gets or sets the unit of the value.
		/// </summary>
		public string Unit { get; set; }

		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			builder.Append("IbnFileValueEntry");
			builder.AppendLine(" {");
			builder.Append("Caption").Append("=").AppendLine(Caption);
			builder.Append("InternalId").Append("=").AppendLine(InternalId);
			builder.Append("ValueCaption").Append("=").AppendLine(ValueCaption);
			builder.Append("Value").Append("=").AppendLine(Value);
			builder.Append("Unit").Append("=").AppendLine(Unit);
			builder.AppendLine("}");
			return builder.ToString();
		}
	}
}
