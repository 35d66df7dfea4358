using System;

namespace Communication.Common.Values
{
	[Serializable]
	public class TrendScaleInfo
	{
		public double ValueAt100Percent { get; }
		public double ValueAt0Percent { get; }
		public double Offset { get; }

		/// <summary>
		/// The scale maps ValueAt0Percent to 0 % and ValueAt100Percent to 100 %, plus Offset.
		/// </summary>
		public TrendScaleInfo(double valueAt100Percent, double valueAt0Percent, double offset)
		{
			this.ValueAt100Percent = valueAt100Percent;
			this.ValueAt0Percent = valueAt0Percent;
			this.Offset = offset;
		}

		/// <summary>
		/// The default maps 0 to 0 % and 100 to 100 %, with no offset.
		/// </summary>
		public static TrendScaleInfo GetDefault() => new TrendScaleInfo(100, 0, 0);
	}
}
