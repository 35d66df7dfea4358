namespace Communication.REST.Utils
{
	using System;

	/// <summary>
	/// This class holds convenience shortcuts for converting string values.
	/// </summary>
	internal static class ConvertTo
	{
		/// <summary>
		/// Case-insensitive: "true"/"false", "1"/"0" and "Y"/"N" are recognised. Null, empty or any
		/// other text gives null rather than false.
		/// </summary>
		public static bool? Boolean(string strVal)
		{
			if (String.IsNullOrEmpty(strVal))
				return null;

			switch (strVal.ToUpperInvariant())
			{
				case "FALSE":
					return false;
				case "TRUE":
					return true;
				case "0":
					return false;
				case "1":
					return true;
				case "N":
					return false;
				case "Y":
					return true;
				default:
					return null;
			}
		}
	}
}
