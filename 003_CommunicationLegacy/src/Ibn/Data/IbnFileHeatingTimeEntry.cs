using System.Text;

namespace Communication.Legacy.Ibn.Data
{
	/// <summary>
	/// A row of the [TIMES] section. The builder also uses it as the column header row, with
	/// literal "Window" and "Phase1"–"Phase4".
	/// </summary>
	public class IbnFileHeatingTimeEntry : IbnFileMenuEntry
	{
		/// <summary>
		/// Gets or sets the identifier of this heating time window (like "Window001").
		/// </summary>
		public string WindowId { get; set; }

		/// <summary>
		/// First heating time phase string (like "06:00 - 22:00").
		/// </summary>
		public string Phase1 { get; set; }

		/// <summary>
		/// Phases 2–4 use the same format as Phase1, or "--:-- - --:--" when disabled.
		/// </summary>
		public string Phase2 { get; set; }

		public string Phase3 { get; set; }

		public string Phase4 { get; set; }

		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			builder.Append("IbnFileHeatingTimeEntry");
			builder.Append("{ ");
			builder.Append("Caption").Append("=").AppendLine(Caption);
			builder.Append("WindowId").Append("=").AppendLine(WindowId);
			builder.Append("Phase1").Append("=").AppendLine(Phase1);
			builder.Append("Phase2").Append("=").AppendLine(Phase2);
			builder.Append("Phase3").Append("=").AppendLine(Phase3);
			builder.Append("Phase4").Append("=").AppendLine(Phase4);
			builder.AppendLine(" }");
			return builder.ToString();
		}
	}
}
