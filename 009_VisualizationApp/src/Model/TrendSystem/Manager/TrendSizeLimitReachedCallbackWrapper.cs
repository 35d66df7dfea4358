using System;

using Common.Data;

using Trend.Db.Dao;

namespace Visualization.App.Model.TrendSystem.Manager
{
	/// <summary>
	/// This is a wrapper for an <see cref="ITrendSizeLimitReachedCallback"/> instance, it retains the optionally
	/// added source information which the TrendDao is not otherwise aware of.
	/// </summary>
	internal class TrendSizeLimitReachedCallbackWrapper : ISizeLimitReachedHandler
	{
		/// <summary>
		/// The source id is captured at construction so each notice can be traced to the trend
		/// source that produced it.
		/// </summary>
		public TrendSizeLimitReachedCallbackWrapper(ITrendSizeLimitReachedCallback callback, string sourceId)
		{
			_Callback = callback;
			_SourceId = sourceId;
		}

		public void OnTrendDaoSizeLimitReached(TimeStampRange availableRange, IReadOnlyTrendDao instance, Action<DateTime> freeSpaceAction)
		{
			// The source id is inserted first; the other arguments are forwarded unchanged.
			_Callback.OnTrendDaoSizeLimitReached(_SourceId, availableRange, instance, freeSpaceAction);
		}

		private readonly ITrendSizeLimitReachedCallback _Callback;
		private readonly string _SourceId;
	}
}
