using System;
using Communication.Common.Api.Requests;
using Communication.Common.Values;
using Communication.REST.Exceptions;

namespace Communication.REST.Utils
{
	/// <summary>
	/// This helper class will help us check and/or unpack Nullable wrapped API properties.
	///
	/// The most important reason for it is to ensure if any API call would return a null mandatory value that we catch that and produce
	/// an warning message or terminate the execution.
	///
	/// The occurrence of null mandatory values would typically be an truly exceptional event but this way we made it explicit instead of implicit exception.
	/// All the other benefits such as 'throw' a own an known exception type as well be stack trace to the source directly are only secondary.
	/// </summary>
	/// <remarks>This is the preferred way vs. default! in method calls. The default! is for null check when we have guarded while executing the call with 'throw if not null'</remarks>
	internal static class NullableExtensions
	{
		/// <exception cref="MandatoryValueException">If nullableValue was null a MandatoryValueException exception is thrown which should be handle as an unrecoverable error in this context.</exception>
		internal static int Unpack(this int? nullableValue)
		{
			if (nullableValue.HasValue)
			{
				return nullableValue.Value;
			}

			// Same message in every overload; the stack trace shows which field was missing.
			throw new MandatoryValueException("Mandatory value was null.");
		}

		internal static long Unpack(this long? nullableValue)
		{
			if (nullableValue.HasValue)
			{
				return nullableValue.Value;
			}

			throw new MandatoryValueException("Mandatory value was null.");
		}

		internal static float Unpack(this float? nullableValue)
		{
			if (nullableValue.HasValue)
			{
				return nullableValue.Value;
			}

			throw new MandatoryValueException("Mandatory value was null.");
		}

		internal static bool Unpack(this bool? nullableValue)
		{
			if (nullableValue.HasValue)
			{
				return nullableValue.Value;
			}

			throw new MandatoryValueException("Mandatory value was null.");
		}

		/// <summary>
		/// Enum overloads exist because each concrete nullable type needs its own extension method.
		/// </summary>
		internal static Permission Unpack(this Permission? nullableValue)
		{
			if (nullableValue.HasValue)
			{
				return nullableValue.Value;
			}

			throw new MandatoryValueException("Mandatory value was null.");
		}

		internal static ValueCategory Unpack(this ValueCategory? nullableValue)
		{
			if (nullableValue.HasValue)
			{
				return nullableValue.Value;
			}

			throw new MandatoryValueException("Mandatory value was null.");
		}

		internal static DateTime Unpack(this DateTime? nullableValue)
		{
			if (nullableValue.HasValue)
			{
				return nullableValue.Value;
			}

			throw new MandatoryValueException("Mandatory value was null.");
		}
	}
}
