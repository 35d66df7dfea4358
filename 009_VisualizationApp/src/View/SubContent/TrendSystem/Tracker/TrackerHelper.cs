using OxyPlot;
using OxyPlot.Series;

namespace Visualization.App.View.SubContent.TrendSystem.Tracker
{
	/// <summary>
	/// Supplies the functionality to support the trend chart tracker in various ways.
	/// </summary>
	internal static class TrackerHelper
	{
		/// <summary>
		/// Determines the nearest <see cref="TrackerHitResult"/> among the given series based on the provided criteria.
		/// </summary>
		public static TrackerHitResult GetNearestHit(Series series, ScreenPoint point, bool snap, bool pointsOnly, double firesDistance, bool checkDistanceBetweenPoints)
		{
			// A null series yields no hit, so callers can pass whatever series is under the mouse.
			if (series == null)
			{
				return null;
			}

			// Data points are tried first, and only count if they lie strictly closer than
			// firesDistance.
			if (snap || pointsOnly)
			{
				var result = series.GetNearestPoint(point, false);
				if (ShouldTrackerOpen(result, point, firesDistance))
				{
					return result;
				}
			}

			if (!pointsOnly)
			{
				// The interpolated hit is the fallback when no data point is close enough, or when
				// the caller never asks for points at all.
				var result = series.GetNearestPoint(point, true);

				if (checkDistanceBetweenPoints && !ShouldTrackerOpen(result, point, firesDistance))
				{
					return null;
				}
				else
				{
					return result;
				}
			}

			return null;
		}

		/// <summary>
		/// Determines whether the tracker should open for the given parameters.
		/// </summary>
		private static bool ShouldTrackerOpen(TrackerHitResult result, ScreenPoint point, double firesDistance)
		{
			if (result == null)
			{
				return false;
			}

			return result.Position.DistanceTo(point) < firesDistance;
		}
	}
}
