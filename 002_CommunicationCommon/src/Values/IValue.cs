using System;

namespace Communication.Common.Values
{
	public interface IValue
	{
		/// <summary>
		/// DateTime.MinValue sorts before any real timestamp, so a value stamped with it loses to
		/// any newer reading.
		/// </summary>
		public static readonly DateTime TIME_STAMP_DEFAULT = DateTime.MinValue;

		DateTime Timestamp { get; }

		string Id { get; }

		Type ValueType { get; }

		float AsTrendValue { get; }



		bool EqualsIgnoreTimestamp(IValue other);
	}
}
