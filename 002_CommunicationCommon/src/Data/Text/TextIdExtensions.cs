namespace Communication.Common.Data.Text
{
	/// <summary>Extension methods for <see cref="ITextId"/>.</summary>
	public static class TextIdExtensions
	{
		/// <summary>TRUE if given text id is null or empty, FALSE otherwise.</summary>
		public static bool IsNullOrEmpty(this ITextId textId)
		{
			// Lets callers test a possibly null id without a separate null check.
			if(textId is null) return true;
			return textId.IsEmpty;
		}
	}
}
