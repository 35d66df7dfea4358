using Communication.Common.Values;
using Communication.Common.Api.Requests;
using Communication.Common.Data.Text;
using System;


namespace Communication.Common.Values
{
	/// <summary>
	/// Base for immutable timestamped values; all fields are set once in the constructor and never
	/// change afterwards.
	/// </summary>
	[Serializable]
	public abstract class AbstractValue<T> : IValue
	{
		public abstract float AsTrendValue { get; }



		public DateTime Timestamp { get; }
		public string Id { get; }

		public bool IsEditable { get; }

		public T Value { get; }

		public Type ValueType => typeof(T);

		protected AbstractValue(string id, DateTime timeStamp, T value, bool isEditable)
		{
			Id = id;
			Value = value;
			Timestamp = timeStamp;
			IsEditable = isEditable;
		}

		public override string ToString() => $"[{GetType().Name} ({Id})]: {Value} ({Timestamp})";

		/// <summary>
		/// Compares content while ignoring Timestamp, so two readings of the same value taken at
		/// different times can be treated as equal.
		/// </summary>
		public abstract bool EqualsIgnoreTimestamp(IValue other);
	}
}
